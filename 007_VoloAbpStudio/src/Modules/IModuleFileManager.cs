/*
 * Declares edits to a module file at a path: creating it, adding, moving and removing packages,
 * managing folders, and managing imported modules by path or name. An import can be marked
 * installed or uninstalled, moved to another version, or switched from a remote module to a local
 * path.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modules;

public interface IModuleFileManager
{
    Task CreateAsync(string path);

    Task AddPackageAsync(string modulePath, string packagePath, string folder = null);

    Task CreateFolderAsync(string modulePath, string name);

    Task MoveFolderAsync(string modulePath, string folderPath, string toFolderPath = null);

    Task RenameFolderAsync(string modulePath, string folderPath, string name);

    Task MovePackagesToFolderAsync(string modulePath, string fromFolder, string toFolder);

    Task MovePackageToFolderAsync(string modulePath, string packageName, string toFolder = null);

    Task DeleteFolderAsync(string modulePath, string folderPath);

    /// <summary>
    /// deletePackageFolder defaults to false, so the package folder stays unless the caller asks
    /// for it to be deleted.
    /// </summary>
    Task RemovePackageAsync(string modulePath, string packageName, bool deletePackageFolder = false);

    Task AddImportByPathAsync(string targetModulePath, string referenceModulePath);

    /// <summary>
    /// Adding an import by name needs a version, unlike adding one by path.
    /// </summary>
    Task AddImportByNameAsync(string targetModulePath, string referenceModuleName, string version);
    
    Task RemoveImportByNameAsync(string targetModulePath, string referenceModuleName);

    Task SetImportedModuleAsInstalledAsync(string targetModulePath, string referenceModuleName);

    Task SetImportedModuleAsUnInstalledAsync(string targetModulePath, string referenceModuleName);

    Task ChangeImportedModuleVersionAsync(string targetModulePath, string referenceModuleName, string version);

    Task ChangeImportedRemoteModuleToLocalModuleAsync(string targetModulePath, string referenceModuleName,string path);

    Task AddFakeCreatorUserIdAsync(string targetModulePath, string creatorUserId);
}
