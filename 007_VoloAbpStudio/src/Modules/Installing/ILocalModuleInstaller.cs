/*
 * Contract for installing and uninstalling a reference module, addressed by local path, into a
 * target module, driven by PackageMatch lists and string options.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package.Matching;

namespace Volo.Abp.Studio.Modules.Installing;

public interface ILocalModuleInstaller
{
    /// <summary>
    /// options is a string-to-string dictionary passed alongside the package matches.
    /// </summary>
    Task InstallAsync(
        string targetModulePath,
        string referenceModulePath,
        List<PackageMatch> packageMatches,
        Dictionary<string, string> options);

    Task UninstallAsync(
        string targetModulePath,
        string referenceModulePath);
    
    /// <summary>
    /// Takes an explicit list of PackageMatch entries to uninstall, unlike UninstallAsync, which
    /// takes only the two paths.
    /// </summary>
    Task UninstallPartlyAsync(
        string targetModulePath,
        string referenceModulePath,
        List<PackageMatch> packagesToUninstall);
    
    Task<PackagesWithMatches> GetReferencePackagesWithMatchesAsync(
        string targetModulePath,
        string referenceModulePath);

    /// <summary>
    /// This and the next two members take the reference module path and, at most, a target Angular
    /// folder, but no target module path.
    /// </summary>
    Task<string> GetInstallationNotesOrNullAsync(string referenceModulePath);

    Task<bool> HasAngularProjectAsync(string referenceModulePath);

    Task<bool> IsAngularProjectAlreadyInstalledAsync(string targetAngularFolder, string referenceModulePath);
}
