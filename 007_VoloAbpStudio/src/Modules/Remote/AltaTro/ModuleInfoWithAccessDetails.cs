/*
 * Extends the module description with the organization's access flag, import state and Studio
 * name.
 */
using Volo.Abp.Cli.ProjectBuilding.Building;

namespace Volo.Abp.Studio.Modules.Remote.AltaTro;

public class ModuleInfoWithAccessDetails : Volo.Abp.Cli.ProjectBuilding.Building.ModuleInfo
{
    public bool OrganizationHasAccess { get; set; }
    public bool IsAlreadyImported { get; set; }
    public string AbpStudioName { get; set; }
}
