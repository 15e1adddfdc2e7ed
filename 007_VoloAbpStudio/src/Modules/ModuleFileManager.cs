/*
 * The folder tree and each package's "folder" string are stored apart, so a change to one must be
 * carried to the other by hand. MoveFolderAsync updates the packages itself through
 * ReplaceFolderOfPackages; renames and deletes leave the packages to the caller. Imports are added
 * through SetImportAsync, which rejects a name already present, and changed through
 * UpdateImportAsync, which rejects a missing one. GetRelativePath turns full paths into stored
 * ones, and GetFullPath turns stored paths back into full ones. Failed lookups throw before the
 * save, leaving the file unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Modules;

/// <summary>
/// Edits the .abpmdl module file as a JSON tree, in the shape ModuleInfoLoader reads: "folders"
/// (nested "items"), "packages" (name to path and folder), "imports" (name to path or version and
/// isInstalled). Each method loads the file, changes the tree and writes it back once. Package and
/// import paths are stored relative to the module file's folder, with forward slashes.
/// </summary>
public class ModuleFileManager : JsonFileManagerBase, IModuleFileManager, ITransientDependency
{
    /// <summary>
    /// Used only by CreateAsync, to make the module's .sln.
    /// </summary>
    private readonly IDotnetSlnFileService _dotnetSlnFileService;

    public ModuleFileManager(IDotnetSlnFileService dotnetSlnFileService)
    {
        _dotnetSlnFileService = dotnetSlnFileService;
    }

    /// <summary>
    /// Writes an empty module file, and the module's .sln beside it (same name) when there is none
    /// yet.
    /// </summary>
    public async Task CreateAsync(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        // An existing module file is never overwritten, and in that case neither file is written.
        if (FileSystem.File.Exists(path))
        {
            throw new AbpStudioException("AbpStudio:ModuleAlreadyExists")
                .WithData("Path", path);
        }

        // The three top-level objects start empty, with "folders" holding an empty "items" tree.
        await SaveJsonObjectAsync(path, new JObject
        {
            { "folders", new JObject { { "items", new JObject() } } },
            { "packages", new JObject() },
            { "imports", new JObject() }
        });

        var slnFilePath = ModuleHelper.CalculateDotnetSlnFilePath(path);
        // An .sln that is already present is kept as it is.
        if (!FileSystem.File.Exists(slnFilePath))
        {
            await _dotnetSlnFileService.CreateAsync(slnFilePath);
        }
    }

    public async Task AddPackageAsync(string modulePath, string packagePath, string? folder = null)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(packagePath, nameof(packagePath));

        var moduleObject = await GetJsonObjectAsync(modulePath);
        var packagesObject = moduleObject.GetOrCreateProperty("packages");

        // Stored relative to the module file's folder, e.g. "src/MyApp/MyApp.abppkg" for a package
        // under the module's src folder.
        var packageObject = new JObject { { "path", GetRelativePath(modulePath, packagePath) } };
        if (!string.IsNullOrWhiteSpace(folder))
        {
            // Whitespace is trimmed first, then slashes, so " /a/b/ " becomes "a/b". The folder is
            // not checked against the folders tree.
            packageObject.Add("folder", folder.Trim().Trim('/'));
        }

        // A package with the same name is replaced, so adding it again records its new place.
        packagesObject[PackageHelper.GetNameFromPath(packagePath)] = packageObject;

        await SaveJsonObjectAsync(modulePath, moduleObject);
    }

    public async Task CreateFolderAsync(string modulePath, string name)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        var moduleObject = await GetJsonObjectAsync(modulePath);

        // "a/b/c" walks into a and b (creating them when missing) and adds c under b's items.
        var folderObject = moduleObject.GetOrCreateProperty("folders");
        foreach (var folderName in name.Split('/'))
        {
            folderObject = folderObject.GetOrCreateProperty("items").GetOrCreateProperty(folderName);
        }

        await SaveJsonObjectAsync(modulePath, moduleObject);
    }

    public async Task MoveFolderAsync(string modulePath, string folderPath, string? toFolderPath = null)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var moduleObject = await GetJsonObjectAsync(modulePath);
        // The last segment is the folder's own name, which stays its key under the target.
        var folderNames = folderPath.Split('/');
        var folderName = folderNames.Last();

        // Both folders are found before anything changes, so a missing one throws FolderNotFound
        // with the tree untouched.
        var folderObject = FindFolder(moduleObject, folderNames);
        var targetObject = string.IsNullOrWhiteSpace(toFolderPath)
            ? moduleObject.GetOrCreateProperty("folders")
            : FindFolder(moduleObject, toFolderPath.Split('/'));

        // The folder object's parent is its property in the old items object. Removing that
        // property detaches the folder with its whole subtree.
        folderObject.Parent!.Remove();
        // JObject.Add throws when the target already has an item of that name. The tree was then
        // changed only in memory, so the file is not saved.
        targetObject.GetOrCreateProperty("items").Add(folderName, folderObject);

        // Packages in the moved folder or below it keep their place inside it: moving "a/b" into
        // "x" puts a package of "a/b/c" in "x/b/c".
        var newFolderPath = string.IsNullOrWhiteSpace(toFolderPath) ? folderName : toFolderPath.Trim('/') + "/" + folderName;
        ReplaceFolderOfPackages(moduleObject, folderPath, newFolderPath);

        await SaveJsonObjectAsync(modulePath, moduleObject);
    }

    public async Task RenameFolderAsync(string modulePath, string folderPath, string name)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        var moduleObject = await GetJsonObjectAsync(modulePath);
        // A one-segment path renames an item of the root "folders" object, since FindFolder
        // returns "folders" for no segments.
        var folderNames = folderPath.Split('/');

        // Only the folder key changes; the packages are moved by MovePackagesToFolderAsync.
        var parentObject = FindFolder(moduleObject, folderNames.SkipLast(1));
        (parentObject["items"] as JObject)!.Property(folderNames.Last())!.Rename(name);

        await SaveJsonObjectAsync(modulePath, moduleObject);
    }

    public async Task MovePackagesToFolderAsync(string modulePath, string fromFolder, string toFolder)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(fromFolder, nameof(fromFolder));

        var moduleObject = await GetJsonObjectAsync(modulePath);
        // A blank toFolder moves the matching packages to the module's root.
        ReplaceFolderOfPackages(moduleObject, fromFolder, toFolder);
        await SaveJsonObjectAsync(modulePath, moduleObject);
    }

    public async Task MovePackageToFolderAsync(string modulePath, string packageName, string? toFolder = null)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(packageName, nameof(packageName));

        var moduleObject = await GetJsonObjectAsync(modulePath);
        // Throws PackageNotFound when the package is not listed.
        var packageObject = GetPackageObject(moduleObject, packageName);

        // Removed first because JObject.Add throws on a key that already exists.
        packageObject.Remove("folder");
        // A blank folder leaves the package at the module's root.
        if (!string.IsNullOrWhiteSpace(toFolder))
        {
            packageObject.Add("folder", toFolder.Trim('/'));
        }

        await SaveJsonObjectAsync(modulePath, moduleObject);
    }

    public async Task DeleteFolderAsync(string modulePath, string folderPath)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var moduleObject = await GetJsonObjectAsync(modulePath);
        // A missing parent folder throws FolderNotFound. A missing last folder is ignored, and the
        // file is saved unchanged.
        var folderNames = folderPath.Split('/');

        // Package entries of the folder are removed by the caller (ModuleManager).
        var parentObject = FindFolder(moduleObject, folderNames.SkipLast(1));
        (parentObject["items"] as JObject)?.Remove(folderNames.Last());

        await SaveJsonObjectAsync(modulePath, moduleObject);
    }

    public async Task RemovePackageAsync(string modulePath, string packageName, bool deletePackageFolder = false)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(packageName, nameof(packageName));

        var moduleObject = await GetJsonObjectAsync(modulePath);
        // An unknown package returns without saving or deleting anything.
        if (moduleObject["packages"] is not JObject packagesObject || packagesObject[packageName] is not JObject packageObject)
        {
            return;
        }

        packagesObject.Remove(packageName);
        // The entry is saved first, so the module no longer lists the package even if the deletion
        // below fails.
        await SaveJsonObjectAsync(modulePath, moduleObject);

        if (deletePackageFolder)
        {
            // The deleted folder is the one containing the package file: a stored path of
            // "src/App/App.abppkg" deletes src/App under the module's folder, with all its
            // contents.
            var packageDirectory = FileSystem.Path.GetDirectoryName(GetFullPath(modulePath, packageObject["path"]!.ToString()));
            if (FileSystem.Directory.Exists(packageDirectory))
            {
                FileSystem.Directory.Delete(packageDirectory!, true);
            }
        }
    }

    public async Task AddImportByPathAsync(string targetModulePath, string referenceModulePath)
    {
        Check.NotNullOrWhiteSpace(targetModulePath, nameof(targetModulePath));
        Check.NotNullOrWhiteSpace(referenceModulePath, nameof(referenceModulePath));

        // The import key is the module name derived from the file path, and the path is stored
        // relative to the importing module.
        await SetImportAsync(targetModulePath, ModuleHelper.GetNameFromPath(referenceModulePath), new JObject
        {
            { "path", GetRelativePath(targetModulePath, referenceModulePath) }
        });
    }

    public async Task AddImportByNameAsync(string targetModulePath, string referenceModuleName, string version)
    {
        Check.NotNullOrWhiteSpace(targetModulePath, nameof(targetModulePath));
        Check.NotNullOrWhiteSpace(referenceModuleName, nameof(referenceModuleName));

        // The module is recorded first; it is marked as installed once its packages are referenced.
        await SetImportAsync(targetModulePath, referenceModuleName, new JObject
        {
            { "version", version },
            { "isInstalled", false }
        });
    }

    public async Task RemoveImportByNameAsync(string targetModulePath, string referenceModuleName)
    {
        Check.NotNullOrWhiteSpace(targetModulePath, nameof(targetModulePath));
        Check.NotNullOrWhiteSpace(referenceModuleName, nameof(referenceModuleName));

        // Removing an import that is not there is not an error, and the file is saved either way.
        var moduleObject = await GetJsonObjectAsync(targetModulePath);
        (moduleObject["imports"] as JObject)?.Remove(referenceModuleName);
        await SaveJsonObjectAsync(targetModulePath, moduleObject);
    }

    public async Task SetImportedModuleAsInstalledAsync(string targetModulePath, string referenceModuleName)
    {
        // UpdateImportAsync throws ImportedModuleNotFound when the module is not imported.
        await UpdateImportAsync(targetModulePath, referenceModuleName, import => import["isInstalled"] = true);
    }

    public async Task SetImportedModuleAsUnInstalledAsync(string targetModulePath, string referenceModuleName)
    {
        await UpdateImportAsync(targetModulePath, referenceModuleName, import => import["isInstalled"] = false);
    }

    public async Task ChangeImportedModuleVersionAsync(string targetModulePath, string referenceModuleName, string version)
    {
        Check.NotNullOrWhiteSpace(version, nameof(version));

        await UpdateImportAsync(targetModulePath, referenceModuleName, import => import["version"] = version);
    }

    public async Task ChangeImportedRemoteModuleToLocalModuleAsync(string targetModulePath, string referenceModuleName, string path)
    {
        // The path may be absolute or relative to the target module's folder. GetFullPath resolves
        // it there, and GetRelativePath stores it with forward slashes, so "./libs/Lib/Lib.abpmdl"
        // is stored as "libs/Lib/Lib.abpmdl".
        Check.NotNullOrWhiteSpace(path, nameof(path));

        // The version goes with the remote module; the local one is found by its path.
        await UpdateImportAsync(targetModulePath, referenceModuleName, import =>
        {
            import.Remove("version");
            import["path"] = GetRelativePath(targetModulePath, GetFullPath(targetModulePath, path));
        });
    }

    public async Task AddFakeCreatorUserIdAsync(string targetModulePath, string creatorUserId)
    {
        Check.NotNullOrWhiteSpace(targetModulePath, nameof(targetModulePath));

        var moduleObject = await GetJsonObjectAsync(targetModulePath);
        // A top-level value that overwrites any earlier one.
        moduleObject["creatorUserId"] = creatorUserId;
        await SaveJsonObjectAsync(targetModulePath, moduleObject);
    }

    private async Task SetImportAsync(string targetModulePath, string moduleName, JObject importObject)
    {
        var moduleObject = await GetJsonObjectAsync(targetModulePath);
        var importsObject = moduleObject.GetOrCreateProperty("imports");

        // An import that is already present throws ModuleAlreadyImported. Changes to an existing
        // import go through UpdateImportAsync instead.
        if (importsObject[moduleName] != null)
        {
            throw new AbpStudioException("AbpStudio:ModuleAlreadyImported")
                .WithData("Module", moduleName);
        }

        importsObject.Add(moduleName, importObject);
        await SaveJsonObjectAsync(targetModulePath, moduleObject);
    }

    private async Task UpdateImportAsync(string targetModulePath, string moduleName, Action<JObject> update)
    {
        // These checks cover every import change, including the installed flags, whose public
        // methods check nothing themselves.
        Check.NotNullOrWhiteSpace(targetModulePath, nameof(targetModulePath));
        Check.NotNullOrWhiteSpace(moduleName, nameof(moduleName));

        var moduleObject = await GetJsonObjectAsync(targetModulePath);
        if ((moduleObject["imports"] as JObject)?[moduleName] is not JObject importObject)
        {
            throw new AbpStudioException("AbpStudio:ImportedModuleNotFound")
                .WithData("Module", moduleName);
        }

        // The callback edits the import object in place inside moduleObject, so saving the root
        // writes the change.
        update(importObject);
        await SaveJsonObjectAsync(targetModulePath, moduleObject);
    }

    private static JObject GetPackageObject(JObject moduleObject, string packageName)
    {
        if ((moduleObject["packages"] as JObject)?[packageName] is not JObject packageObject)
        {
            throw new AbpStudioException("AbpStudio:PackageNotFound")
                .WithData("Package", packageName);
        }

        return packageObject;
    }

    /// <summary>The folder object at the given path ("folders" itself for an empty path).</summary>
    private static JObject FindFolder(JObject moduleObject, System.Collections.Generic.IEnumerable<string> folderNames)
    {
        // The walk starts at the root "folders" object, and each name steps into the current
        // folder's "items".
        var folderObject = moduleObject.GetOrCreateProperty("folders");
        foreach (var folderName in folderNames)
        {
            // Any missing step throws FolderNotFound without saying which folder was missing.
            folderObject = (folderObject["items"] as JObject)?[folderName] as JObject
                           ?? throw new AbpStudioException("AbpStudio:FolderNotFound");
        }

        return folderObject;
    }

    /// <summary>Packages in fromFolder or below it get toFolder in its place (the root when toFolder is blank).</summary>
    private static void ReplaceFolderOfPackages(JObject moduleObject, string fromFolder, string? toFolder)
    {
        // A module file without a packages object has nothing to update.
        if (moduleObject["packages"] is not JObject packagesObject)
        {
            return;
        }

        // Leading and trailing slashes are ignored in fromFolder, matching how package folders are
        // stored.
        fromFolder = fromFolder.Trim('/');
        foreach (var package in packagesObject.Properties())
        {
            // Packages without a folder sit at the root and are never moved here.
            if (package.Value is not JObject packageObject || packageObject["folder"]?.ToString() is not { } folder)
            {
                continue;
            }

            // The "/" after the prefix keeps "a/bc" from matching "a/b".
            if (folder != fromFolder && !folder.StartsWith(fromFolder + "/"))
            {
                continue;
            }

            // The matched prefix is swapped. With fromFolder "a/b", folder "a/b/c" and toFolder
            // "x/b", the result is "x/b/c". With toFolder blank it is "c", and a package in "a/b"
            // itself gives "".
            var newFolder = ((toFolder ?? "").Trim('/') + folder.Substring(fromFolder.Length)).Trim('/');
            packageObject.Remove("folder");
            // An empty result means the root, which is stored by having no folder key.
            if (newFolder.Length > 0)
            {
                packageObject.Add("folder", newFolder);
            }
        }
    }

    private string GetRelativePath(string modulePath, string path)
    {
        // Relative arguments are resolved against the current directory before the relative path
        // is taken.
        var moduleDirectory = FileSystem.Path.GetDirectoryName(FileSystem.Path.GetFullPath(modulePath))!;
        // Backslashes become forward slashes, so the stored path reads the same on every OS. For
        // module /s/m/m.abpmdl and package /s/m/src/P/P.abppkg, it gives "src/P/P.abppkg".
        return FileSystem.Path.GetRelativePath(moduleDirectory, FileSystem.Path.GetFullPath(path)).Replace('\\', '/');
    }

    private string GetFullPath(string modulePath, string path)
    {
        path = PathHelper.Normalize(path);
        // Rooted paths are returned as they are. Relative ones are resolved from the module file's
        // folder, not the current directory.
        return FileSystem.Path.IsPathRooted(path)
            ? path
            : FileSystem.Path.GetFullPath(FileSystem.Path.Combine(FileSystem.Path.GetDirectoryName(modulePath)!, path));
    }
}
