// Stands in for the command-line host's module catalogue contract (namespace
// Volo.Abp.Cli.ProjectBuilding); 007's StudioModuleInfoProvider implements it.
using Volo.Abp.Cli.ProjectBuilding.Building;

namespace Volo.Abp.Cli.ProjectBuilding;

public interface IModuleInfoProvider
{
    Task<ModuleInfo> GetAsync(string name);

    Task<List<ModuleInfo>> GetModuleListAsync();
}
