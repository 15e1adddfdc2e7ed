/*
 * Contract for installing a module's Angular configuration, passed as a JSON string, into a target
 * Angular folder, and for checking remote or local installation there.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modules.Installing.Angular;

public interface IAngularModuleInstaller
{
    /// <summary>
    /// version and referenceModulePath are optional and default to null.
    /// </summary>
    Task InstallAsync(
        string targetAngularFolder,
        string moduleAngularConfigurationJson,
        string version = null,
        string referenceModulePath = null);

    Task<bool> IsInstalledRemotelyAsync(
        string targetAngularFolder,
        string moduleAngularConfigurationJson);

    Task<bool> IsInstalledLocallyAsync(
        string targetAngularFolder,
        string moduleAngularConfigurationJson);
}
