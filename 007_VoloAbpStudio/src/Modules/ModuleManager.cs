/*
 * Carries out module-level edits: creating modules, managing virtual folders, adding, creating,
 * moving and removing packages, and managing imports and their versions. Most methods validate
 * input and check the current state against a ModuleInfo, read either fresh from disk through the
 * loader or from the module store. They then leave the actual JSON change to the module file
 * manager. Folder paths are slash-separated names checked against the nested Folders tree by
 * FolderExists. Adding packages also touches the matching .sln and .csproj or .abppkg files, and
 * import version changes are written into every package's .csproj.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Packages.Building;
using Volo.Abp.Studio.Modules.Installing;
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Modules;

public class ModuleManager : StudioDomainServiceBase, IModuleManager
{
    private readonly IModuleFileManager _moduleFileManager;
    private readonly IDotnetSlnFileService _dotnetSlnFileService;
    private readonly IModuleStore _moduleStore;
    private readonly IPackageBuilderFactory _packageBuilderFactory;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly PackageFileManager _packageFileManager;
    private readonly IPackageTypeFinder _packageTypeFinder;
    private readonly IRemoteModuleManager _remoteModuleManager;
    private readonly ITemplateRenderer _templateRenderer;
    private readonly ICsprojFileManager _csprojFileManager;
    private readonly ICmdHelper _cmdHelper;
    private readonly ITelemetryService _telemetryService;

    public ModuleManager(
        IModuleFileManager moduleFileManager,
        IDotnetSlnFileService dotnetSlnFileService,
        IModuleStore moduleStore,
        IPackageBuilderFactory packageBuilderFactory,
        IServiceScopeFactory serviceScopeFactory,
        IModuleInfoLoader moduleInfoLoader,
        PackageFileManager packageFileManager,
        IPackageTypeFinder packageTypeFinder,
        IRemoteModuleManager remoteModuleManager,
        ITemplateRenderer templateRenderer,
        ICsprojFileManager csprojFileManager,
        ICmdHelper cmdHelper, 
        ITelemetryService telemetryService
    )
    {
        _moduleFileManager = moduleFileManager;
        _dotnetSlnFileService = dotnetSlnFileService;
        _moduleStore = moduleStore;
        _packageBuilderFactory = packageBuilderFactory;
        _serviceScopeFactory = serviceScopeFactory;
        _moduleInfoLoader = moduleInfoLoader;
        _packageFileManager = packageFileManager;
        _packageTypeFinder = packageTypeFinder;
        _remoteModuleManager = remoteModuleManager;
        _templateRenderer = templateRenderer;
        _csprojFileManager = csprojFileManager;
        _cmdHelper = cmdHelper;
        _telemetryService = telemetryService;
    }

    /// <summary>
    /// Creates the module file, then makes sure the sibling .gitignore excludes .abpstudio folders.
    /// It returns the module as the store sees it after creation.
    /// </summary>
    public async Task<ModuleInfo> CreateAsync(string path)
    {
        await _moduleFileManager.CreateAsync(path);

        var gitIgnorePath = FileSystem.Path.Combine(FileSystem.Path.GetDirectoryName(path)!, ".gitignore");

        if (FileSystem.File.Exists(gitIgnorePath))
        {
            // An existing .gitignore is kept, and an "ABP Studio" marker line plus a rule ignoring
            // every .abpstudio folder are appended after a blank line.
            var gitIgnore = await FileSystem.File.ReadAllTextAsync(gitIgnorePath);
            gitIgnore += Environment.NewLine;
            gitIgnore += Environment.NewLine;
            gitIgnore += "# ABP Studio";
            gitIgnore += Environment.NewLine;
            gitIgnore += "**/.abpstudio/";

            await FileSystem.File.WriteAllTextAsync(gitIgnorePath, gitIgnore);
        }
        else
        {
            // When no .gitignore exists, a complete one is rendered from a template instead.
            await FileSystem.File.WriteAllTextAsync(gitIgnorePath,
                await _templateRenderer.RenderAsync("Dotnet.GitIgnore.EmptyModule.sln"));
        }

        return await _moduleStore.GetAsync(path);
    }

    /// <summary>
    /// The whole string goes through IsValidFolderName before the module is loaded from disk.
    /// CreateFolderIfNotExistsAsync then creates whichever levels are missing.
    /// </summary>
    public async Task CreateFolderAsync(string modulePath, string folder)
    {
        if (!PathValidationHelper.IsValidFolderName(folder))
        {
            throw new AbpStudioException("AbpStudio:InvalidFolderName")
                .WithData("Name", folder);
        }

        var module = await _moduleInfoLoader.LoadAsync(modulePath);
        await CreateFolderIfNotExistsAsync(module, folder);
    }

    /// <summary>
    /// Renames the last segment of a slash-separated folder path, then moves packages from the old
    /// path to the new one. For example, renaming a/b to c moves packages from a/b to a/c.
    /// </summary>
    public async Task RenameFolderAsync(string modulePath, string folderPath, string name)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        
        if (!PathValidationHelper.IsValidFolderName(name))
        {
            throw new AbpStudioException("AbpStudio:InvalidFolderName")
                .WithData("Name", name);
        }

        var module = await _moduleInfoLoader.LoadAsync(modulePath);
        var oldFolderNames = folderPath.Split('/');

        // Renaming to the current last segment returns before the existence check, so it succeeds
        // even for a folder that does not exist.
        if (oldFolderNames.Last() == name)
        {
            return;
        }

        if (!FolderExists(module, oldFolderNames))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound");
        }

        // Rejecting slashes keeps the rename to one level, because the new name only replaces the
        // last segment.
        if (name.Contains('/'))
        {
            throw new AbpStudioException("AbpStudio:IncorrectFolderName")
                .WithData("Name", name);
        }

        await _moduleFileManager.RenameFolderAsync(modulePath, folderPath, name);

        // Builds the target path by swapping the last segment; for example, a/b/old renamed to x
        // gives a/b/x.
        var newFolderPathArray = oldFolderNames.SkipLast(1).ToList();
        newFolderPathArray.Add(name);
        var toFolderPath = string.Join('/', newFolderPathArray);

        await _moduleFileManager.MovePackagesToFolderAsync(modulePath, folderPath, toFolderPath);
    }

    /// <summary>
    /// Moves a folder under another existing folder, or to the root when toFolderPath is null or
    /// empty.
    /// </summary>
    public async Task MoveFolderAsync(string modulePath, string folderPath, string? toFolderPath = null)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));
        
        var module = await _moduleInfoLoader.LoadAsync(modulePath);
        var folderPathArray = folderPath.Split('/');

        if (!FolderExists(module, folderPathArray))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound");
        }

        // A null or empty target means the root. A top-level folder is already there, so only
        // nested folders are actually moved.
        if (string.IsNullOrEmpty(toFolderPath))
        {
            if (folderPathArray.Length == 1)
            {
                return;
            }

            await _moduleFileManager.MoveFolderAsync(modulePath, folderPath, toFolderPath);
            return;
        }

        var toPathArray = string.IsNullOrEmpty(toFolderPath) ? Array.Empty<string>() : toFolderPath.Split('/');
        // The target folder must already exist in the module's folder tree.
        if (!FolderExists(module, toPathArray))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound");
        }

        // Moving a folder onto itself or into one of its descendants is refused. The trailing
        // slash stops a/bc from counting as inside a/b.
        if (toFolderPath == folderPath || toFolderPath.StartsWith(folderPath.EnsureEndsWith('/')))
        {
            throw new AbpStudioException("AbpStudio:ModuleNameRequiredForImportInfo");
        }

        // If the target is already the folder's parent, as when moving a/b into a, nothing changes
        // and the call returns.
        var oldFolderParent = folderPathArray.Length == 1
            ? ""
            : string.Join('/', folderPathArray.Take(folderPathArray.Length - 1));
        if (oldFolderParent.Equals(toFolderPath))
        {
            return;
        }

        await _moduleFileManager.MoveFolderAsync(modulePath, folderPath, toFolderPath);
    }

    /// <summary>
    /// Deleting a folder that is not in the tree returns silently. Otherwise the folder entry is
    /// removed first and its package entries afterwards.
    /// </summary>
    public async Task DeleteFolderAsync(string modulePath, string folderPath)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));
        
        var module = await _moduleInfoLoader.LoadAsync(modulePath);

        if (!FolderExists(module, folderPath.Split('/')))
        {
            return;
        }

        await _moduleFileManager.DeleteFolderAsync(modulePath, folderPath);
        
        // because the folder is deleted, package entries in the module JSON should be removed
        var packagesInFolderPath = module.Packages.Where(x =>
                !string.IsNullOrWhiteSpace(x.Value.Folder) && (x.Value.Folder == folderPath ||
                                                               x.Value.Folder.StartsWith(
                                                                   folderPath.EnsureEndsWith('/'))))
            .Select(x => FileSystem.Path.GetFileName(x.Value.Path).RemovePostFix(StringComparison.OrdinalIgnoreCase,
                ".abppkg")).ToList();
        // Each name comes from the package file name minus .abppkg; for example,
        // /src/core/Acme.Core.abppkg gives Acme.Core. The list reflects the module as loaded
        // before the folder deletion and covers packages in the folder or beneath it. False is
        // passed in the slot RemovePackageAsync uses for deletePackageFolder.
        foreach (var package in packagesInFolderPath)
        {
            await _moduleFileManager.RemovePackageAsync(modulePath, package, false);
        }
    }

    /// <summary>
    /// Uses the store's ModuleInfo rather than reloading from disk. A null or blank folderPath
    /// means moving the package to the root.
    /// </summary>
    public async Task MovePackageAsync(string modulePath, string packageName, string? folderPath = null)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(packageName, nameof(packageName));
        
        var module = await _moduleStore.GetAsync(modulePath);

        if (!string.IsNullOrWhiteSpace(folderPath) && !FolderExists(module, folderPath.Split('/')))
            throw new AbpStudioException("AbpStudio:FolderNotFound");

        if (!module.Packages.ContainsKey(packageName))
        {
            throw new AbpStudioException("AbpStudio:PackageNotFound")
                .WithData("Package", packageName);
        }

        // Folders compare case-insensitively, and a package already in the target is left alone. A
        // root package has Folder null, so a null target returns here but an empty-string target
        // does not.
        if (string.Equals(module.Packages[packageName].Folder, folderPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await _moduleFileManager.MovePackageToFolderAsync(modulePath, packageName, folderPath);
    }

    /// <summary>
    /// This and the next two import methods pass straight to the module file manager without checks
    /// of their own.
    /// </summary>
    public async Task ImportByPathAsync(string targetModulePath, string referenceModulePath)
    {
        await _moduleFileManager.AddImportByPathAsync(targetModulePath, referenceModulePath);
    }

    public async Task ImportByNameAsync(string targetModulePath, string referenceModuleName, string version)
    {
        await _moduleFileManager.AddImportByNameAsync(targetModulePath, referenceModuleName, version);
    }

    public async Task RemoveImportByNameAsync(string targetModulePath, string referenceModuleName)
    {
        await _moduleFileManager.RemoveImportByNameAsync(targetModulePath, referenceModuleName);
    }

    /// <summary>
    /// For each import pinned to a version, fetches the remote module's package names and scans
    /// every .csproj under the module directory. The first project with a matching package
    /// reference sets the import's recorded version, and scanning stops for that import. Imports
    /// with no matching reference keep their version.
    /// </summary>
    public async Task AdjustImportVersionsAsync(string modulePath)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));

        var module = await _moduleStore.GetAsync(modulePath);
        foreach (var import in module.Imports.Where(x => !x.Version.IsNullOrWhiteSpace()))
        {
            var importedModule =
                await _remoteModuleManager.GetModuleInfoAsync(import.ModuleName, import.Version!);
            var packages = importedModule.Packages.Keys.ToList();

            var files = FileSystem.Directory.GetFiles(
                FileSystem.Path.GetDirectoryName(modulePath)!,
                $"*.csproj", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                // Takes the first matching package reference in the project. For example, an
                // import at 8.0.0 with a .csproj referencing 8.1.0 is recorded as 8.1.0.
                var version = (await _csprojFileManager.GetDependencyListAsync(file))
                    .FirstOrDefault(x => x.Type == ReferenceType.Package && packages.Contains(x.Name!))
                    ?.Version;

                if (!string.IsNullOrWhiteSpace(version))
                {
                    await _moduleFileManager.ChangeImportedModuleVersionAsync(modulePath, import.ModuleName, version);

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Accepts either a .csproj or an .abppkg path and derives the other by swapping the extension;
    /// for example, src/A/A.csproj pairs with src/A/A.abppkg.
    /// </summary>
    public async Task AddPackageAsync(string modulePath, string packagePath, string? folder = null)
    {
        var module = await _moduleStore.GetAsync(modulePath);

        if (!string.IsNullOrWhiteSpace(folder))
        {
            await CreateFolderIfNotExistsAsync(module, folder);
        }

        var abpPackagePath = packagePath;
        var csprojPath = packagePath;

        if (packagePath.EndsWith(".csproj"))
        {
            abpPackagePath = packagePath.RemovePostFix(".csproj") +
                             ".abppkg";

            // When a project has no .abppkg beside it, one is created with a default name computed
            // from the module name and the detected package type.
            if (!FileSystem.File.Exists(abpPackagePath))
            {
                var projectType =
                    await _packageTypeFinder.CalculatePackageTypeAsync(packagePath,
                        FileSystem.Path.GetFileName(abpPackagePath.RemovePostFix(".abppkg")));

                await _packageFileManager.CreateAsync(abpPackagePath,
                    PackageTypes.CalculateDefaultPackageNameForModule(module.Name, projectType),
                    false);
            }
        }
        else
        {
            csprojPath = packagePath.RemovePostFix(".abppkg") + ".csproj";
        }

        // The module JSON gets the .abppkg path. The solution named after the module file
        // (x.abpmdl becomes x.sln) gets the .csproj, placed under the same folder.
        await _moduleFileManager.AddPackageAsync(modulePath, abpPackagePath, folder);

        await _dotnetSlnFileService.AddProjectAsync(
            modulePath.RemovePostFix(".abpmdl") + ".sln",
            csprojPath, folder);
    }

    /// <summary>
    /// Ensures a solution exists and computes the package directory under the module directory, or
    /// under the folder when one is given. It then runs the template's package builder in a fresh
    /// DI scope and returns the builder's result as is.
    /// </summary>
    public async Task<List<PackageInfo>> CreatePackageAsync(
        string modulePath,
        string templateName,
        string name,
        string? folder = null,
        Dictionary<string, string>? options = null,
        bool analyze = true
    )
    {
        await CreateDotnetSolutionIfNotExistAsync(modulePath);

        var module = await _moduleStore.GetAsync(modulePath);
        var moduleDirectory = FileSystem.Path.GetDirectoryName(modulePath)!;
        var packageDirectory = FileSystem.Path.Combine(moduleDirectory, name);

        // The folder is added to the module JSON and also shapes the directory on disk; for
        // example, folder a/b with name P gives moduleDir/a/b/P.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            await CreateFolderIfNotExistsAsync(module, folder);
            packageDirectory = FileSystem.Path.Combine(moduleDirectory, folder, name);
        }
        
        // The telemetry activity and the scope are both disposed when the method returns, after
        // the build has completed.
        await using var _ = _telemetryService.TrackActivityAsync("AbpStudio.Solution.Add.Package");

        using var scope = _serviceScopeFactory.CreateScope();
        var packageBuilder =
            await _packageBuilderFactory.CreateAsync(scope.ServiceProvider, templateName);

        var context =
            CreatePackageBuilderContext(name, templateName, folder, options, module, packageDirectory);
        return await packageBuilder.BuildAsync(context);
    }

    /// <summary>
    /// Checks the package key in the store's ModuleInfo before asking the file manager to remove
    /// it, optionally together with its folder.
    /// </summary>
    public async Task RemovePackageAsync(string modulePath, string packageName, bool deletePackageFolder = false)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(packageName, nameof(packageName));

        var module = await _moduleStore.GetAsync(modulePath);
        if (!module.Packages.TryGetValue(packageName, out _))
        {
            throw new AbpStudioException("AbpStudio:PackageNotFound");
        }

        await _moduleFileManager.RemovePackageAsync(modulePath, packageName, deletePackageFolder);
    }

    /// <summary>
    /// Writes the new import version first, then reloads the module from disk. Every package's
    /// .csproj, found by swapping .abppkg for .csproj, is then updated so references to the
    /// imported module's packages use that version.
    /// </summary>
    public async Task ChangeImportVersionAsync(string modulePath, string name, string version)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        Check.NotNullOrWhiteSpace(version, nameof(version));

        await _moduleFileManager.ChangeImportedModuleVersionAsync(modulePath, name, version);

        var module = await _moduleInfoLoader.LoadAsync(modulePath);
        var importedModule = await _remoteModuleManager.GetModuleInfoAsync(name, version);
        var importedModulePackages = importedModule.Packages.Keys.ToArray();

        foreach (var package in module.Packages.Values)
        {
            var csprojPath = package.Path.RemovePostFix(".abppkg") + ".csproj";
            await _csprojFileManager.ChangePackageVersionAsync(
                csprojPath, version, importedModulePackages);
        }
    }

    /// <summary>
    /// A local ABP path is resolved against the module directory and expressed relative to the new
    /// package directory, using backslashes and no trailing backslash. For example, module
    /// /s/m.abpmdl with localAbpPath ../abp and package directory /s/a/P gives ..\..\..\abp.
    /// </summary>
    private PackageBuilderContext CreatePackageBuilderContext(string name, string templateName, string? folder, Dictionary<string, string>? options, ModuleInfo module, string packageDirectory)
    {
        var context = new PackageBuilderContext(module, templateName, name, packageDirectory, folder, options);

        if (!module.LocalAbpPath.IsNullOrWhiteSpace())
        {
            var moduleDirectory = FileSystem.Path.GetDirectoryName(module.Path)!;
            var localAbpPath = FileSystem.Path.Combine(moduleDirectory, module.LocalAbpPath!);
            context.LocalAbpPath = FileSystem.Path.GetRelativePath(packageDirectory, localAbpPath).Replace("/", "\\")
                .RemovePostFix("\\");
        }

        return context;
    }

    /// <summary>
    /// The .sln path comes from ModuleHelper, and the file is created only when absent, so an
    /// existing solution is kept.
    /// </summary>
    private async Task CreateDotnetSolutionIfNotExistAsync(string modulePath)
    {
        var slnFilePath = ModuleHelper.CalculateDotnetSlnFilePath(modulePath);

        if (!FileSystem.File.Exists(slnFilePath))
        {
            await _dotnetSlnFileService.CreateAsync(slnFilePath);
        }
    }

    /// <summary>
    /// Trims outer whitespace and trailing slashes, then rejects empty segments such as a//b. It
    /// walks the prefixes a, a/b and a/b/c, creating each level that is missing from the
    /// ModuleInfo's folder tree.
    /// </summary>
    private async Task CreateFolderIfNotExistsAsync(ModuleInfo module, string folder)
    {
        var folderNames = folder.Trim().TrimEnd('/').TrimEnd().Split('/');

        if (folderNames.Any(string.IsNullOrWhiteSpace))
        {
            throw new AbpStudioException("AbpStudio:IncorrectFolderName")
                .WithData("Name", folder);
        }

        for (int i = 0; i < folderNames.Length; i++)
        {
            // this code is for just being sure the folder info without file system is the correct one
            var lastParts = folderNames.Take(i + 1).ToList();

            if (!FolderExists(module, lastParts))
            {
                await _moduleFileManager.CreateFolderAsync(module.Path, string.Join('/', lastParts));
            }
        }
    }

    /// <summary>
    /// Follows each segment down the nested Items dictionaries. An empty sequence means the root
    /// and returns true.
    /// </summary>
    private static bool FolderExists(ModuleInfo moduleInfo, IEnumerable<string> folderPath)
    {
        var currentLevelFolders = moduleInfo.Folders;

        foreach (var part in folderPath)
        {
            if (!currentLevelFolders.Items.ContainsKey(part))
            {
                return false;
            }

            currentLevelFolders = currentLevelFolders.Items[part];
        }

        return true;
    }

    /// <summary>
    /// Returns the directory of every angular.json under the module directory that has a
    /// package.json beside it.
    /// </summary>
    public async Task<List<string>> FindAngularProjectsAsync(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        var result = new List<string>();
        var moduleDirectory = FileSystem.Path.GetDirectoryName(path)!;
        var files = FileSystem.Directory.GetFiles(moduleDirectory, "angular.json", SearchOption.AllDirectories);

        foreach (var file in files)
        {
            var packageJsonFilePath = file.RemovePostFix("angular.json") + "package.json";
            
            if (FileSystem.File.Exists(packageJsonFilePath))
            {
                result.Add(FileSystem.Path.GetDirectoryName(file)!);
            }
        }

        return result;
    }
}
