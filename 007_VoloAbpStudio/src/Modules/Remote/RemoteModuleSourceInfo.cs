/*
 * JSON shape of a module source: its name and modules.
 */
namespace Volo.Abp.Studio.Modules.Remote;

internal class RemoteModuleSourceInfo
{
    public string Name { get; set; }

    public RemoteModuleInfoDictionary Modules { get; set; }
}
