/*
 * Asynchronous contract for editing a module reached by a path: creating it, managing its folders
 * and packages, importing other modules by path or by name and version, adjusting or changing
 * import versions, and finding Angular projects under a path. Each member takes a path as its
 * first argument.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Modules;

public interface IModuleManager
{
    Task<ModuleInfo> CreateAsync(string path);
    
    Task CreateFolderAsync(string modulePath, string folder);

    Task RenameFolderAsync(string modulePath, string folderPath, string name);
    
    /// <summary>
    /// toFolderPath defaults to null, so callers may omit the destination folder.
    /// </summary>
    Task MoveFolderAsync(string modulePath, string folderPath, string toFolderPath = null);

    /// <summary>
    /// Returns a list rather than one PackageInfo, so one call can yield more than one package;
    /// folder and options default to null and analyze defaults to true.
    /// </summary>
    Task<List<PackageInfo>> CreatePackageAsync(string modulePath, string templateName, string name, string folder = null, Dictionary<string, string> options = null, bool analyze = true);

    Task AddPackageAsync(string modulePath, string packagePath, string folder = null);
    
    Task DeleteFolderAsync(string modulePath, string folderPath);
    
    /// <summary>
    /// folderPath defaults to null, so the destination folder may be omitted.
    /// </summary>
    Task MovePackageAsync(string modulePath, string packageName, string folderPath = null);

    Task ImportByPathAsync(string targetModulePath, string referenceModulePath);
    
    /// <summary>
    /// Imports by reference module name and version, unlike ImportByPathAsync, which takes a second
    /// module path.
    /// </summary>
    Task ImportByNameAsync(
        string targetModulePath,
        string referenceModuleName,
        string version);
    
    /// <summary>
    /// Removal takes only the reference module name, with no version.
    /// </summary>
    Task RemoveImportByNameAsync(
        string targetModulePath,
        string referenceModuleName);
    
    Task AdjustImportVersionsAsync(string modulePath);

    /// <summary>
    /// deletePackageFolder defaults to false unless a caller passes true.
    /// </summary>
    Task RemovePackageAsync(string modulePath, string packageName, bool deletePackageFolder = false);
    
    Task ChangeImportVersionAsync(
        string modulePath,
        string name,
        string version);

    Task<List<string>> FindAngularProjectsAsync(string path);
}
