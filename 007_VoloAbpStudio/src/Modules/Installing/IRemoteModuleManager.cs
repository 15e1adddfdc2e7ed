/*
 * Contract for modules addressed by name and version instead of a local path: installing into a
 * target module, full or partial uninstall, package matching and analysis, installation notes,
 * module info and Angular checks.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Package.Matching;

namespace Volo.Abp.Studio.Modules.Installing;

public interface IRemoteModuleManager
{
    /// <summary>
    /// version defaults to null in this and the next four methods, and skipPostInstallingOperations
    /// defaults to false; options are string pairs passed with the package matches.
    /// </summary>
    Task InstallAsync(
        string moduleName,
        string targetModulePath,
        List<PackageMatch> packageMatches,
        Dictionary<string, string> options,
        string version = null,
        bool skipPostInstallingOperations = false);

    Task UninstallAsync(
        string targetModulePath,
        string referenceModuleName,
        string version = null);
    
    Task UninstallPartlyAsync(
        string targetModulePath,
        string referenceModuleName,
        List<PackageMatch> packagesToUninstall,
        string version = null);
    
    Task<PackagesWithMatches> GetReferencePackagesWithMatchesAsync(
        string targetModulePath,
        string referenceModuleName,
        string version = null);

    /// <summary>
    /// Takes no target path, so it works on the named module's own packages together with their
    /// analysis.
    /// </summary>
    Task<List<PackageInfoWithAnalyze>> GetPackagesWithAnalyzeAsync(
        string moduleName,
        string version = null);

    /// <summary>
    /// From here on version has no default, so callers must pass it explicitly in this and the next
    /// three methods.
    /// </summary>
    Task<string> GetInstallationNotesOrNullAsync(string module, string version);
    
    Task<ModuleInfo> GetModuleInfoAsync(string moduleName, string version);

    Task<bool> HasAngularProjectAsync(string moduleName, string version);
    
    Task<bool> IsAngularProjectAlreadyInstalledAsync(string targetAngularFolder, string module, string version);
}
