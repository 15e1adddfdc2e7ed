/*
 * Installs and uninstalls a remote module in a target module, working from the folder that the
 * NuGet source code store resolves for the "<module>.Installer" package at a given version, where
 * the .abpmdl, .abppkg, Angular configuration and installation notes files are looked up by
 * recursive search. Installing resolves the version, works out which target packages receive each
 * reference package, then edits the target projects: .csproj package references, ABP module
 * dependencies, MVC npm packages and model builder extension calls, followed by queued lib
 * installation and Angular setup. Uninstalling finds reference packages by their quoted name in
 * each target .csproj and removes the reference, the module dependency and the npm packages. Each
 * public method re-resolves the installer folder, and a missing folder throws AbpStudioException.
 */
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Threading;
using Volo.Abp.Cli.ProjectModification;
using Volo.Abp.DependencyInjection;
using Volo.Abp.IO;
using Volo.Abp.Json;
using Volo.Abp.Studio.Analyzing.Models.Module;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Cmd;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Modules.Installing.Angular;
using Volo.Abp.Studio.Modules.Installing.Modifying;
using Volo.Abp.Studio.Nuget;
using Volo.Abp.Studio.Package.Matching;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.Packages.Analyzing;

namespace Volo.Abp.Studio.Modules.Installing;

/// <summary>
/// The class's own fields are all readonly injected services, so each call re-reads the installer
/// folder and the target project files from disk.
/// </summary>
public class RemoteModuleManager : ModuleInstallerBase, IRemoteModuleManager, ITransientDependency
{
    private readonly ILogger<RemoteModuleManager> _logger;
    private readonly IAsyncTaskService _asyncTaskService;
    private readonly AbpCliManager _abpCliManager;
    private readonly INugetSourceCodeStore _nugetSourceCodeStore;
    private readonly NugetPackageManager _nugetPackageManager;
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly IPackageInfoLoader _packageInfoLoader;
    private readonly IAnalyzeLoader _analyzeLoader;
    private readonly IModuleStore _moduleStore;
    private readonly IPackageManager _packageManager;
    private readonly IStringLocalizer<RemoteModuleManager> _localizer;
    private readonly IModuleFileManager _moduleFileManager;
    private readonly IAbpModuleFileManager _abpModuleFileManager;
    private readonly ICsprojFileManager _csprojFileManager;
    private readonly ProjectNpmPackageAdder _npmPackageAdder;
    private readonly StudioProjectNpmPackageManager _studioNpmPackageManager;
    private readonly IAngularModuleInstaller _angularModuleInstaller;

    /// <summary>
    /// The package store, file system and EF Core DbContext modifier go to the base class rather
    /// than into fields here; the FileSystem used for reads below comes from that base.
    /// </summary>
    public RemoteModuleManager(ILogger<RemoteModuleManager> logger, IAsyncTaskService asyncTaskService, AbpCliManager abpCliManager, INugetSourceCodeStore nugetSourceCodeStore, IModuleInfoLoader moduleInfoLoader, IPackageInfoLoader packageInfoLoader, IAnalyzeLoader analyzeLoader, IModuleStore moduleStore, IPackageManager packageManager, IStringLocalizer<RemoteModuleManager> localizer, IModuleFileManager moduleFileManager, IPackageStore packageStore, IAbpModuleFileManager abpModuleFileManager, ICsprojFileManager csprojFileManager, ProjectNpmPackageAdder npmPackageAdder, IEfCoreDbContextModifier efCoreDbContextModifier, StudioProjectNpmPackageManager studioNpmPackageManager, System.IO.Abstractions.IFileSystem fileSystem, IAngularModuleInstaller angularModuleInstaller, NugetPackageManager nugetPackageManager) : base(packageStore, fileSystem, efCoreDbContextModifier)
    {
        _nugetPackageManager = nugetPackageManager;
        _logger = logger;
        _asyncTaskService = asyncTaskService;
        _abpCliManager = abpCliManager;
        _nugetSourceCodeStore = nugetSourceCodeStore;
        _moduleInfoLoader = moduleInfoLoader;
        _packageInfoLoader = packageInfoLoader;
        _analyzeLoader = analyzeLoader;
        _moduleStore = moduleStore;
        _packageManager = packageManager;
        _localizer = localizer;
        _moduleFileManager = moduleFileManager;
        _abpModuleFileManager = abpModuleFileManager;
        _csprojFileManager = csprojFileManager;
        _npmPackageAdder = npmPackageAdder;
        _studioNpmPackageManager = studioNpmPackageManager;
        _angularModuleInstaller = angularModuleInstaller;
    }

    /// <summary>
    /// The version is resolved first because both match discovery and the installer folder lookup
    /// depend on it. A null packageMatches is replaced by the suggested PackageMatches list, not by
    /// AlreadyInstalledPackages. Options must be non-null, even if empty, and only its
    /// "AngularProjects" key is read. The module is marked as installed last, so an exception in an
    /// earlier step leaves it unmarked.
    /// </summary>
    public async Task InstallAsync(string moduleName, string targetModulePath, List<PackageMatch> packageMatches, Dictionary<string, string> options, string version = null, bool skipPostInstallingOperations = false)
    {
        Check.NotNullOrWhiteSpace(moduleName, nameof(moduleName));
        Check.NotNullOrWhiteSpace(targetModulePath, nameof(targetModulePath));
        Check.NotNull(options, nameof(options));

        // For a module named "Volo.Chat" this asks for the latest version of "Volo.Chat.Installer"
        // and keeps the version string as it was published.
        if (version is null)
        {
            version = (await _nugetPackageManager.GetLatestVersionAsync(moduleName + ".Installer")).OriginalVersion;
        }

        if (packageMatches == null)
        {
            packageMatches = (await GetReferencePackagesWithMatchesAsync(targetModulePath, moduleName, version))
                .PackageMatches;
        }
        
        var remoteModuleEmbeddedResourceCache =
            await GetRemoteModuleInstallerCachedEmbeddedResourceFolder(moduleName, version);

        var referenceModule = await GetModuleInfoInternalAsync(remoteModuleEmbeddedResourceCache);
        var referenceModulePackages =
            await GetModulePackagesWithAnalysis(referenceModule, remoteModuleEmbeddedResourceCache);

        // All .csproj references and module dependencies are written before any Angular project is
        // touched.
        await SetReferencesAsync(referenceModulePackages, packageMatches, version, skipPostInstallingOperations);

        await AddAngularPackageAsync(moduleName, options, version);

        await _moduleFileManager.SetImportedModuleAsInstalledAsync(targetModulePath, moduleName);
    }
    
    /// <summary>
    /// A null package list makes the internal routine consider every target package. Only this full
    /// uninstall clears the installed flag; UninstallPartlyAsync leaves it set.
    /// </summary>
    public async Task UninstallAsync(string targetModulePath, string referenceModuleName, string version = null)
    {
        await UninstallInternalAsync(targetModulePath, referenceModuleName, null, version);

        await _moduleFileManager.SetImportedModuleAsUnInstalledAsync(targetModulePath, referenceModuleName);
    }
    
    public async Task UninstallPartlyAsync(string targetModulePath, string referenceModuleName, List<PackageMatch> packagesToUninstall, string version = null)
    {
        await UninstallInternalAsync(targetModulePath, referenceModuleName, packagesToUninstall, version);
    }

    /// <summary>
    /// The outer loop runs over target packages and the inner loop over reference packages, so each
    /// target .csproj is read once and then checked against every reference package. A reference is
    /// removed only where its quoted name appears in that text.
    /// </summary>
    private async Task UninstallInternalAsync(string targetModulePath, string referenceModuleName, List<PackageMatch> packagesToUninstall, string version = null)
    {
        Check.NotNullOrWhiteSpace(targetModulePath, nameof(targetModulePath));
        Check.NotNullOrWhiteSpace(referenceModuleName, nameof(referenceModuleName));
        
        var remoteModuleEmbeddedResourceCache =
            await GetRemoteModuleInstallerCachedEmbeddedResourceFolder(referenceModuleName, version);
        
        var targetModule = await _moduleStore.GetAsync(targetModulePath);
        var referenceModule = await GetModuleInfoInternalAsync(remoteModuleEmbeddedResourceCache);
        var targetModulePackages = await GetPackagesAsync(targetModule);
        var referenceModulePackages =
            await GetModulePackagesWithAnalysis(referenceModule, remoteModuleEmbeddedResourceCache);

        foreach (var targetModulePackage in targetModulePackages)
        {
            // With an explicit list, a target package is skipped unless it appears as a match
            // under at least one entry.
            if (packagesToUninstall is not null && !packagesToUninstall.Any(pm => pm.Matches.Any(match => match.Name == targetModulePackage.Name)))
            {
                continue;
            }

            // The .csproj is taken to sit beside the .abppkg with the same base name, for example
            // "Acme.Web.abppkg" becoming "Acme.Web.csproj".
            var projectFileContent = await FileSystem.File.ReadAllTextAsync(targetModulePackage.Path.Replace(".abppkg", ".csproj"));

            foreach (var referenceModulePackage in referenceModulePackages)
            {
                // With an explicit list, the pair is skipped unless the first entry for this
                // reference package lists this target package among its matches.
                if (packagesToUninstall is not null && (!packagesToUninstall.Any(p => p.Package.Name == referenceModulePackage.Name) || !packagesToUninstall.FirstOrDefault(p => p.Package.Name == referenceModulePackage.Name).Matches.Any(m => m.Name == targetModulePackage.Name)))
                {
                    continue;
                }

                // The quotes make the match exact on the name: "\"Volo.Chat\"" is not found inside
                // "\"Volo.Chat.Domain\"".
                if (!projectFileContent.Contains($"\"{referenceModulePackage.Name}\""))
                {
                   continue;
                }

                // Analyze may be null because the analysis was loaded with TryLoadOrNullAsync; the
                // null-conditional then yields a null module type.
                var moduleType = referenceModulePackage.Analyze?.Contents
                    .Where(y => y.ContentType == "abpModule")
                    .Cast<AbpModuleAnalyzeModel>()
                    .FirstOrDefault();

                // An empty string is passed when no ABP module class is known for the reference
                // package.
                var moduleName = moduleType == null ? string.Empty : $"{moduleType.Namespace}.{moduleType.Name}";

                await _packageManager.RemoveReferenceAsync(targetModulePackage.Path, referenceModulePackage.Name, moduleName);

                // Each npm dependency of the reference package is removed as an MVC package from
                // the folder that holds the target's .abppkg.
                foreach (var dependency in referenceModulePackage.NpmDependencies)
                {
                    await _studioNpmPackageManager.RemoveMvcPackageAsync(Path.GetDirectoryName(targetModulePackage.Path),
                        new NpmPackageInfo()
                        {
                            Name = dependency.Name,
                            ApplicationType = NpmApplicationType.Mvc
                        }, false);
                }
            }
        }
    }

    /// <summary>
    /// Two lists are built. AlreadyInstalledPackages holds each reference package already named in
    /// at least one target .csproj, together with those targets. PackageMatches holds one entry for
    /// each non-"lib.test" reference package, with the targets chosen by GetTargetPackages from the
    /// two module types. Packages are loaded without analysis here, since only names, roles and
    /// paths are needed.
    /// </summary>
    public async Task<PackagesWithMatches> GetReferencePackagesWithMatchesAsync(string targetModulePath, string referenceModuleName, string version = null)
    {
        var remoteModuleEmbeddedResourceCache =
            await GetRemoteModuleInstallerCachedEmbeddedResourceFolder(referenceModuleName, version);
        
        var packagesWithMatches = new PackagesWithMatches();

        var targetModule = await _moduleStore.GetAsync(targetModulePath);
        var referenceModule = await GetModuleInfoInternalAsync(remoteModuleEmbeddedResourceCache);
        var targetModulePackages = await GetPackagesAsync(targetModule);
        var referenceModulePackages = await GetModulePackages(referenceModule, remoteModuleEmbeddedResourceCache);

        foreach (var referenceModulePackage in referenceModulePackages)
        {
            var matches = new List<PackageInfo>();
            
            foreach (var targetModulePackage in targetModulePackages)
            {
                // Each reference/target pair reads the target .csproj again, so the cost is
                // reference count times target count file reads.
                if (await IsReferencePackageInstalled(targetModulePackage, referenceModulePackage))
                {
                    matches.Add(targetModulePackage);
                }
            }

            // Reference packages found in no target are left out of AlreadyInstalledPackages.
            if (matches.Any())
            {
                packagesWithMatches.AlreadyInstalledPackages.Add(new PackageMatch()
                {
                    Package = referenceModulePackage,
                    Matches = matches
                });
            }
        }
        
        var referenceModuleType = GetReferenceModuleType(referenceModulePackages);
        var targetModuleType = GetTargetModuleType(targetModulePackages);

        // Test library packages are still checked for the already-installed list above, but they
        // are never suggested for installation.
        var referencePackages =
            referenceModulePackages.Where(p => p.Role != "lib.test").ToList();

        foreach (var referencePackage in referencePackages)
        {
            var targetPackages =
                GetTargetPackages(targetModulePackages, referencePackage, targetModuleType, referenceModuleType);
            
            packagesWithMatches.PackageMatches.Add(new PackageMatch()
            {
                Package = referencePackage,
                Matches = targetPackages
            });
        }

        return packagesWithMatches;
    }

    public async Task<List<PackageInfoWithAnalyze>> GetPackagesWithAnalyzeAsync(string moduleName, string version = null)
    {
        var remoteModuleEmbeddedResourceCache =
            await GetRemoteModuleInstallerCachedEmbeddedResourceFolder(moduleName, version);
        var referenceModule = await GetModuleInfoInternalAsync(remoteModuleEmbeddedResourceCache);

        return await GetModulePackagesWithAnalysis(referenceModule, remoteModuleEmbeddedResourceCache);
    }
    
    public async Task<ModuleInfo> GetModuleInfoAsync(string referenceModule, string version = null)
    {
        return await GetModuleInfoInternalAsync(referenceModule, version);
    }
    
    /// <summary>
    /// True when the installer folder holds, at any depth, a file whose name ends in
    /// "AngularInstallationInfo.json".
    /// </summary>
    public async Task<bool> HasAngularProjectAsync(string module, string version)
    {
        var angularInstallationInfoFilePath = await FindAngularConfigurationOfModuleAsync(module, version);

        return angularInstallationInfoFilePath != null;
    }

    /// <summary>
    /// Returns false when the module has no Angular configuration. Otherwise the Angular installer
    /// compares that configuration's text against the target Angular folder.
    /// </summary>
    public async Task<bool> IsAngularProjectAlreadyInstalledAsync(string targetAngularFolder, string module,
        string version)
    {
        var angularInstallationInfoFilePath = await FindAngularConfigurationOfModuleAsync(module, version);
        if (angularInstallationInfoFilePath is null)
        {
            return false;
        }

        var remoteConfigContent = await FileSystem.File.ReadAllTextAsync(angularInstallationInfoFilePath);
        return await _angularModuleInstaller.IsInstalledRemotelyAsync(targetAngularFolder, remoteConfigContent);
    }

    private async Task<string> FindAngularConfigurationOfModuleAsync(string module, string version)
    {
        var remoteModuleEmbeddedResourceCache =
            await GetRemoteModuleInstallerCachedEmbeddedResourceFolder(module, version);

        // When several files match, the first one returned by Directory.GetFiles is used, and that
        // method does not guarantee any order.
        var angularInstallationInfoFiles = Directory.GetFiles(remoteModuleEmbeddedResourceCache,
            "*AngularInstallationInfo.json", SearchOption.AllDirectories);

        return angularInstallationInfoFiles.FirstOrDefault(); // null if not found
    }
    
    /// <summary>
    /// A null version is passed through to the store unchanged. When the store returns no folder,
    /// the thrown exception is logged at Information level and carries the module name and version
    /// as data.
    /// </summary>
    private async Task<string> GetRemoteModuleInstallerCachedEmbeddedResourceFolder(string moduleName, string version)
    {
        var folder =
            await _nugetSourceCodeStore.GetContentsPathAsync(moduleName + ".Installer", version);

        if (folder == null)
        {
            throw new AbpStudioException("AbpStudio:InstallerNotFound", logLevel: LogLevel.Information)
                .WithData("ModuleName", moduleName)
                .WithData("Version", version);
        }
        
        return folder;
    }

    public async Task<string> GetInstallationNotesOrNullAsync(string module, string version)
    {
        var remoteModuleEmbeddedResourceCache =
            await GetRemoteModuleInstallerCachedEmbeddedResourceFolder(module, version);

        // Returns null when no file ending in "InstallationNotes.md" exists anywhere in the
        // installer folder; otherwise it returns the text of the first match.
        var installationNotesFiles = Directory.GetFiles(remoteModuleEmbeddedResourceCache,
            "*InstallationNotes.md", SearchOption.AllDirectories);
        
        var installationNotesFile = installationNotesFiles.FirstOrDefault();
        
        if (installationNotesFile == null)
        {
            return null;
        }
        
        return await FileSystem.File.ReadAllTextAsync(installationNotesFile);
    }

    private async Task<ModuleInfo> GetReferenceModule(string referenceModule, string version = null)
    {
        return await GetModuleInfoInternalAsync(referenceModule, version);
    }

    /// <summary>
    /// This overload is reached only when a version argument is written, even a null one. A call
    /// with a single string binds to the folder overload below, because C# prefers a candidate that
    /// needs no omitted optional parameters.
    /// </summary>
    private async Task<ModuleInfo> GetModuleInfoInternalAsync(string referenceModule, string version = null)
    {
        var remoteModuleEmbeddedResourceCache =
            await GetRemoteModuleInstallerCachedEmbeddedResourceFolder(referenceModule, version);
        
        return await GetModuleInfoInternalAsync(remoteModuleEmbeddedResourceCache);
    }

    /// <summary>
    /// The first .abpmdl file found at any depth is loaded. When none exists, the exception carries
    /// the searched folder under the "AssemblyName" key.
    /// </summary>
    private async Task<ModuleInfo> GetModuleInfoInternalAsync(string cachedEmbeddedResourceFolder)
    {
        var moduleInfoJsonFiles = Directory.GetFiles(cachedEmbeddedResourceFolder, "*.abpmdl", SearchOption.AllDirectories);
        var moduleInfoFile = moduleInfoJsonFiles.FirstOrDefault();

        if (string.IsNullOrEmpty(moduleInfoFile))
        {
            throw new AbpStudioException("AbpStudio:AbpModuleFileNotFoundInInstallerAssembly",
                    logLevel: LogLevel.Information)
                .WithData("AssemblyName",
                    cachedEmbeddedResourceFolder);
        }

        return await _moduleInfoLoader.LoadAsync(moduleInfoFile);
    }

    /// <summary>
    /// Each package key in the module info is looked up as "*&lt;name&gt;.abppkg" at any depth. The
    /// leading wildcard means "Volo.Chat.Domain" would also match "Acme.Volo.Chat.Domain.abppkg",
    /// and the first hit wins. Keys with no matching file are dropped without error, so the result
    /// can have fewer entries than the module lists. The npm dependencies are copied from the
    /// loaded package info so that install and uninstall can use them.
    /// </summary>
    private async Task<List<PackageInfoWithAnalyze>> GetModulePackagesWithAnalysis(ModuleInfo moduleInfo,
        string cachedEmbeddedResourceFolder)
    {
        var packageInfoWithAnalyses = new List<PackageInfoWithAnalyze>();

        foreach (var packageName in moduleInfo.Packages.Select(x => x.Key))
        {
            var expectedAbpPackageFileName = packageName + ".abppkg";
            var expectedAbpPackageFilePath = Directory.GetFiles(cachedEmbeddedResourceFolder, "*" + expectedAbpPackageFileName,
                    SearchOption.AllDirectories)
                .FirstOrDefault();

            if (expectedAbpPackageFilePath is not null)
            {
                var packageInfo = await _packageInfoLoader.LoadAsync(expectedAbpPackageFilePath);
                // The analysis can be null, and downstream code guards every use of Analyze for
                // that case.
                var analyze = await _analyzeLoader.TryLoadOrNullAsync(packageInfo);

                packageInfoWithAnalyses.Add(new PackageInfoWithAnalyze(expectedAbpPackageFileName, packageInfo.Role, analyze)
                {
                    NpmDependencies = packageInfo.NpmDependencies
                });
            }
        }

        return packageInfoWithAnalyses;
    }

    /// <summary>
    /// Uses the same lookup rules as GetModulePackagesWithAnalysis, but returns plain package info
    /// with no analysis loaded.
    /// </summary>
    private async Task<List<PackageInfo>> GetModulePackages(ModuleInfo moduleInfo, string cachedEmbeddedResourceFolder)
    {
        var packageInfos = new List<PackageInfo>();

        foreach (var packageName in moduleInfo.Packages.Select(x => x.Key))
        {
            var expectedAbpPackageFileName = packageName + ".abppkg";
            var expectedAbpPackageFilePath = Directory.GetFiles(cachedEmbeddedResourceFolder, "*" + expectedAbpPackageFileName,
                    SearchOption.AllDirectories)
                .FirstOrDefault();

            if (expectedAbpPackageFilePath is not null)
            {
                packageInfos.Add(await _packageInfoLoader.LoadAsync(expectedAbpPackageFilePath));
            }
        }

        return packageInfos;
    }

    /// <summary>
    /// The name counts as installed if it appears in double quotes anywhere in the .csproj text,
    /// not only inside a PackageReference element.
    /// </summary>
    private async Task<bool> IsReferencePackageInstalled(PackageInfo targetModulePackage,
        PackageInfo referenceModulePackage)
    {
        var projectFileContent =
            await FileSystem.File.ReadAllTextAsync(targetModulePackage.Path.Replace(".abppkg", ".csproj"));

        return projectFileContent.Contains($"\"{referenceModulePackage.Name}\"");
    }

    /// <summary>
    /// Angular setup runs only when the "AngularProjects" option is present and the installer
    /// folder holds an Angular configuration. The option's value is a '|'-separated list of Angular
    /// project paths, for example "apps/a|apps/b" for two projects.
    /// </summary>
    private async Task AddAngularPackageAsync(string moduleName, Dictionary<string, string> options, string version)
    {
        var shouldInstallAngularPackage = options.ContainsKey("AngularProjects") &&
                                          await HasAngularProjectAsync(moduleName, version);
        
        if (!shouldInstallAngularPackage)
        {
            return;
        }
        
        var angularProjects = options["AngularProjects"].Split("|");
        
        if (!angularProjects.Any())
        {
            return;
        }
        
        var angularInstallationInfoFilePath = await FindAngularConfigurationOfModuleAsync(moduleName, version);
        // The configuration file is read once and the same text is passed to every Angular
        // project.
        var angularConfig = await FileSystem.File.ReadAllTextAsync(angularInstallationInfoFilePath);

        foreach (var angularPath in angularProjects)
        {
            await _angularModuleInstaller.InstallAsync(angularPath, angularConfig, version);
        }
    }

    /// <summary>
    /// Work is done in three phases for each matched reference package: first the .csproj
    /// references and module dependencies, then the MVC npm packages, then queued model builder
    /// tasks. All queued tasks run only after every reference package has been processed, and lib
    /// installation comes after those tasks unless skipPostInstallingOperations is set.
    /// </summary>
    private async Task SetReferencesAsync(List<PackageInfoWithAnalyze> referenceModulePackages, List<PackageMatch> packageMatches,
        string version, bool skipPostInstallingOperations = false)
    {
        var packagesThatNeedsInstallLibs = new List<PackageInfo>();

        var taskQueue = new List<Func<Task>>();

        foreach (var referenceModulePackage in referenceModulePackages)
        {
            // Only the first match entry with the same package name is used; a reference package
            // with no entry is not installed anywhere.
            var targetPackages = packageMatches.FirstOrDefault(pm => pm.Package.Name == referenceModulePackage.Name)
                ?.Matches;

            if (targetPackages is not null)
            {
                foreach (var targetModulePackage in targetPackages)
                {
                    await AddReferenceAsync(targetModulePackage, referenceModulePackage, version);
                    
                    await AdjustAbpModuleFileAsync(targetModulePackage, referenceModulePackage);
                }

                foreach (var targetModulePackage in targetPackages)
                {
                    // npm work happens only when the reference package declares npm dependencies
                    // and the target's folder contains a package.json.
                    if (referenceModulePackage.NpmDependencies.Any() && HasPackageJson(targetModulePackage))
                    {
                        // The list is de-duplicated by path, so a target matched by several
                        // reference packages gets one lib installation.
                        if (!packagesThatNeedsInstallLibs.Any(x => x.Path == targetModulePackage.Path))
                        {
                            packagesThatNeedsInstallLibs.Add(targetModulePackage);
                        }

                        foreach (var dependency in referenceModulePackage.NpmDependencies)
                        {
                            // A dependency with no version of its own falls back to the module
                            // version; for example, a null dependency version with module version
                            // "8.0.0" adds the package at "8.0.0".
                            await _npmPackageAdder.AddMvcPackageAsync(Path.GetDirectoryName(targetModulePackage.Path),
                                new NpmPackageInfo()
                                {
                                    Name = dependency.Name,
                                    ApplicationType = NpmApplicationType.Mvc
                                }, dependency.Version ?? version, true);
                        }
                    }
                }

                foreach (var targetModulePackage in targetPackages)
                {
                    // Each foreach iteration has its own loop variable, so every queued delegate
                    // keeps the target and reference package of its own iteration.
                    taskQueue.Add(async () =>
                    {
                        await AddModelBuilderExtensionMethodsAsync(targetModulePackage, referenceModulePackage,
                            skipPostInstallingOperations);
                    });
                }
            }
        }

        // All queued model builder tasks are started concurrently, and this line waits until every
        // one of them finishes.
        await Parallel.ForEachAsync(taskQueue, async (task, _) => await task());

        if (!skipPostInstallingOperations)
        {
            foreach (var targetModulePackage in packagesThatNeedsInstallLibs)
            {
                await InstallLibsAsync(targetModulePackage);
            }
        }
    }

    private async Task InstallLibsAsync(PackageInfo targetPackage)
    {
        // The work is handed to the async task service under a localized label such as
        // "InstallingLibs: Acme.Web".
        await _asyncTaskService.AddTaskAsync(new AsyncTask()
        {
            Definition = $"{_localizer["InstallingLibs"]}: {targetPackage.Name}",
            Task = async () =>
            {
                // The CLI lib installation is cancelled after seven minutes. A failed result
                // throws with the project name attached.
                var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromMinutes(7));
                
                (await _abpCliManager.InstallLibsAsync(Path.GetDirectoryName(targetPackage.Path), cts.Token))
                    .ThrowIfFailed("AbpStudio:AbpInstallingLibsFailed", new Dictionary<string, object>
                    {
                        {"ProjectName", targetPackage.Name}
                    }); 
            }
        });
    }

    /// <summary>
    /// Looks for package.json in the same folder as the target's .abppkg file.
    /// </summary>
    private bool HasPackageJson(PackageInfo targetPackage)
    {
        return FileSystem.File.Exists(Path.Combine(Path.GetDirectoryName(targetPackage.Path)!, "package.json"));
    }

    private async Task AdjustAbpModuleFileAsync(PackageInfo targetPackage, PackageInfoWithAnalyze referencePackage)
    {
        // The dependency is added only when the target folder contains a *Module.cs file and the
        // reference package's analysis names an ABP module class.
        var abpModuleFile = FindAbpModuleFile(targetPackage.Path);
        var abpModuleName = FindAbpModuleName(referencePackage);
        
        if (abpModuleFile is not null && abpModuleName is not null)
        {
            await _abpModuleFileManager.AddDependencyAsync(abpModuleFile, abpModuleName);
        }
    }

    private async Task AddReferenceAsync(PackageInfo targetPackage, PackageInfoWithAnalyze referencePackage, string version)
    {
        // RemovePostFix strips ".abppkg" only at the end of the path, whereas the uninstall path
        // uses Replace, which changes every occurrence.
        var projectFile = targetPackage.Path.RemovePostFix(".abppkg") + ".csproj";
        await _csprojFileManager.AddPackageReferenceAsync(projectFile, referencePackage.Name, version);
    }

    private string FindAbpModuleFile(string targetPackagePath)
    {
        // The search includes subfolders, and it returns null when no file ending in "Module.cs"
        // exists.
        return Directory.GetFiles(Path.GetDirectoryName(targetPackagePath), "*Module.cs",
            SearchOption.AllDirectories).FirstOrDefault();
    }
    
    private string FindAbpModuleName(PackageInfoWithAnalyze package)
    {
        // Entries whose content type is "abpModule" are cast to AbpModuleAnalyzeModel, and only
        // the first such entry is used.
        var moduleType = package.Analyze?.Contents
            .Where(y => y.ContentType == "abpModule")
            .Cast<AbpModuleAnalyzeModel>()
            .FirstOrDefault();

        // Builds the full type name; for example, namespace "Volo.Chat" and name
        // "ChatDomainModule" give "Volo.Chat.ChatDomainModule". Returns null when there is no
        // analysis or no module entry.
        return moduleType == null ? null : $"{moduleType.Namespace}.{moduleType.Name}";
    }
}
