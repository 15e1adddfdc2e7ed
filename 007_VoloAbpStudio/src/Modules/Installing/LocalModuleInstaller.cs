/*
 * Adds or removes project references between the packages of a target module and those of a
 * reference module. It also records the import as installed or uninstalled in the target module
 * file. InstallAsync picks the target packages for each reference package, either from
 * caller-supplied matches or from the base class's role matching, and adds the references. It then
 * runs the deferred model-builder additions in parallel, patches host packages so that resources
 * of newly referenced projects, including transitive ones, are swapped from embedded to physical,
 * and finally installs Angular parts when asked to. Uninstalling and the "already installed"
 * report both decide that a reference exists by searching the target .csproj text for the
 * reference package's project file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Modules.Installing.Angular;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Package;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.Modules.Installing.Modifying;
using Volo.Abp.Studio.Package.Matching;
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Modules.Installing;

public class LocalModuleInstaller : ModuleInstallerBase, ITransientDependency, ILocalModuleInstaller
{
    private readonly IModuleStore _moduleStore;
    private readonly IModuleFileManager _moduleFileManager;
    private readonly IAbpModuleFileManager _abpModuleFileManager;
    private readonly IPackageManager _packageManager;
    private readonly ICsprojFileManager _csprojFileManager;
    private readonly IAngularModuleInstaller _angularModuleInstaller;

    /// <summary>
    /// The constructor does not set this; InstallAsync logs through it unconditionally, so it must
    /// be assigned before installing.
    /// </summary>
    public ILogger<LocalModuleInstaller> Logger { get; set; }

    public LocalModuleInstaller(
        IModuleStore moduleStore,
        IModuleFileManager moduleFileManager,
        IAbpModuleFileManager abpModuleFileManager,
        IPackageManager packageManager,
        IPackageStore packageStore,
        IEfCoreDbContextModifier efCoreDbContextModifier,
        ICsprojFileManager csprojFileManager,
        IAngularModuleInstaller angularModuleInstaller, 
        IFileSystem fileSystem) : base(packageStore, fileSystem, efCoreDbContextModifier)
    {
        _moduleStore = moduleStore;
        _moduleFileManager = moduleFileManager;
        _abpModuleFileManager = abpModuleFileManager;
        _packageManager = packageManager;
        _csprojFileManager = csprojFileManager;
        _angularModuleInstaller = angularModuleInstaller;
    }

    /// <summary>
    /// A null packageMatches switches to automatic role-based matching for every reference package.
    /// The options are passed on to each AddReferenceAsync call and are read for the
    /// "AngularProjects" key.
    /// </summary>
    public async Task InstallAsync(
        string targetModulePath,
        string referenceModulePath,
        List<PackageMatch> packageMatches,
        Dictionary<string, string> options)
    {
        var targetModule = await _moduleStore.GetAsync(targetModulePath);
        var referenceModule = await _moduleStore.GetAsync(referenceModulePath);
        
        var targetModulePackages = await GetPackagesAsync(targetModule);
        
        // The reference packages are loaded with analysis because both the model-builder step and
        // the host replacement step take PackageInfoWithAnalyze values.
        var referenceModulePackages = await GetModulePackagesWithAnalysisAsync(referenceModule);
        // Model-builder changes are queued here and run only after every reference has been added.
        var modelBuilderTaskQueue = new List<Func<Task>>();

        // Keyed by host package. TryAdd keeps the first entry per host, and the value is always
        // the whole reference package list, not only the packages matched to that host.
        var hostPackagesWithNewlyAddedPackages = new Dictionary<PackageInfo, List<PackageInfoWithAnalyze>>();

        var referenceModuleType = GetReferenceModuleType(referenceModulePackages.Select(x => x.ToPackageInfo()).ToList());
        var targetModuleType = GetTargetModuleType(targetModulePackages);
        
        foreach (var referencePackage in referenceModulePackages)
        {
            // With caller matches, the entry is looked up by reference package path. A reference
            // package that has no entry gets an empty list, so it is skipped entirely.
            var matches = packageMatches == null
                ? GetTargetPackages(targetModulePackages, referencePackage.ToPackageInfo(), targetModuleType, referenceModuleType)
                : packageMatches.Find(pm => pm.Package.Path == referencePackage.Path)?.Matches ?? [];
            
            foreach (var targetPackage in matches)
            {
                await _packageManager.AddReferenceAsync(targetPackage.Path, referencePackage.Path, options);

                // Only these three host roles are collected for the embedded-to-physical
                // replacement step.
                if (targetPackage.Role is "host.mvc" or "host.blazor-server" or "host.http-api")
                {
                    hostPackagesWithNewlyAddedPackages.TryAdd(targetPackage, referenceModulePackages);
                }

                // The foreach variables are fresh on each iteration, so each queued lambda keeps
                // its own target and reference pair.
                modelBuilderTaskQueue.Add(async () => { await AddModelBuilderExtensionMethodsAsync(targetPackage, referencePackage); });

                Logger.LogInformation("Referencing {Reference} to {Target}...", referencePackage.Name, targetPackage.Name);
            }
        }
        // The queued actions run concurrently, so AddModelBuilderExtensionMethodsAsync calls for
        // different pairs may overlap.
        await Parallel.ForEachAsync(modelBuilderTaskQueue, async (task, _) => { await task(); });

        await AddReplaceWithPhysicalsAsync(hostPackagesWithNewlyAddedPackages);
        await AddAngularPackageAsync(referenceModulePath, options);

        // The import name is the reference file name without its extension; for example,
        // "modules/Blog.abpmdl" gives "Blog".
        await _moduleFileManager.SetImportedModuleAsInstalledAsync(
            targetModulePath,
            FileSystem.Path.GetFileName(referenceModulePath).RemovePostFix(".abpmdl")
        );
    }

    /// <summary>
    /// Removes every matching reference and then marks the import as uninstalled.
    /// UninstallPartlyAsync removes only selected pairs and leaves the import mark unchanged.
    /// </summary>
    public async Task UninstallAsync(string targetModulePath, string referenceModulePath)
    {
        await UninstallInternalAsync(targetModulePath, referenceModulePath);
        await _moduleFileManager.SetImportedModuleAsUnInstalledAsync(targetModulePath, FileSystem.Path.GetFileName(referenceModulePath).RemovePostFix(".abpmdl"));
    }
    
    public async Task UninstallPartlyAsync(string targetModulePath, string referenceModulePath, List<PackageMatch> packagesToUninstall)
    {
        await UninstallInternalAsync(targetModulePath, referenceModulePath, packagesToUninstall);
    }
    
    /// <summary>
    /// A null packagesToUninstall means every target and reference package pair is checked.
    /// </summary>
    private async Task UninstallInternalAsync(string targetModulePath, string referenceModulePath, List<PackageMatch> packagesToUninstall = null)
    {
        Check.NotNullOrWhiteSpace(targetModulePath, nameof(targetModulePath));
        Check.NotNullOrWhiteSpace(referenceModulePath, nameof(referenceModulePath));

        var targetModule = await _moduleStore.GetAsync(targetModulePath);
        var referenceModule = await _moduleStore.GetAsync(referenceModulePath);
        var targetModulePackages = await GetPackagesAsync(targetModule);
        var referenceModulePackages = await GetPackagesAsync(referenceModule);

        foreach (var targetModulePackage in targetModulePackages)
        {
            // A target package is processed only if it appears among the matches of at least one
            // selected entry.
            if (
                packagesToUninstall == null ||
                packagesToUninstall.Any(pm => pm.Matches.Any(match => match.Name == targetModulePackage.Name)))
            {
                // The project file is assumed to sit next to the .abppkg file with the same base
                // name.
                var targetCsprojContent = await FileSystem.File.ReadAllTextAsync(
                    targetModulePackage.Path.Replace(".abppkg", ".csproj"));

                foreach (var referenceModulePackage in referenceModulePackages)
                {
                    // A reference is removed only when three conditions hold: the reference
                    // package is selected, its first entry by name lists this target package, and
                    // the target .csproj text contains the reference's file name followed by a
                    // closing quote. For example, "Acme.Blog.Domain.csproj\"" matches
                    // Include="..\Acme.Blog.Domain.csproj".
                    if (
                        (packagesToUninstall == null ||
                        packagesToUninstall.Any(p => p.Package.Name == referenceModulePackage.Name)) &&
                        (packagesToUninstall == null ||
                        packagesToUninstall.FirstOrDefault(p => p.Package.Name == referenceModulePackage.Name)?.Matches.Any(m => m.Name == targetModulePackage.Name) == true) &&
                        targetCsprojContent.Contains(referenceModulePackage.Name + ".csproj\""))
                    {
                        // Reference package is installed in the target package.
                        var abpModuleFilePath = await FindAbpModuleFileAsync(FileSystem.Path.GetDirectoryName(referenceModulePackage.Path));
                        // When no *Module.cs file is found under the reference package, null is
                        // passed as the entry module name.
                        var entryPointModuleName = abpModuleFilePath != null ? await _abpModuleFileManager.ExtractModuleNameWithNamespace(abpModuleFilePath) : null;
                        await _packageManager.RemoveReferenceAsync(targetModulePackage.Path, referenceModulePackage.Path, entryPointModuleName);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Returns two lists. AlreadyInstalledPackages holds reference packages that are already
    /// referenced by some target package. PackageMatches holds the role-based proposals for every
    /// non-test reference package.
    /// </summary>
    public async Task<PackagesWithMatches> GetReferencePackagesWithMatchesAsync(string targetModulePath, string referenceModulePath)
    {
        var packagesWithMatches = new PackagesWithMatches();
        var targetModule = await _moduleStore.GetAsync(targetModulePath);
        var referenceModule = await _moduleStore.GetAsync(referenceModulePath);
        var targetModulePackages = await GetPackagesAsync(targetModule);
        var referenceModulePackages = await GetPackagesAsync(referenceModule);

        foreach (var referenceModulePackage in referenceModulePackages)
        {
            var matches = new List<PackageInfo>();

            foreach (var targetModulePackage in targetModulePackages)
            {
                // The target .csproj is read again for every pair, so the cost grows with the
                // number of target packages times the number of reference packages.
                if (await IsReferencePackageInstalled(targetModulePackage, referenceModulePackage))
                {
                    matches.Add(targetModulePackage);
                }
            }

            if (matches.Any())
            {
                packagesWithMatches.AlreadyInstalledPackages.Add(
                    new PackageMatch
                    {
                        Package = referenceModulePackage,
                        Matches = matches
                    });
            }
        }

        var referenceModuleType = GetReferenceModuleType(referenceModulePackages);
        var targetModuleType = GetTargetModuleType(targetModulePackages);
        
        // Packages with the lib.test role get no proposal here, but the installed check above
        // still reports them.
        foreach (var referencePackage in referenceModulePackages.Where(p => p.Role != "lib.test").ToList())
        {
            var matches = GetTargetPackages(targetModulePackages, referencePackage, targetModuleType, referenceModuleType);
            
            packagesWithMatches.PackageMatches.Add(new PackageMatch
            {
                Package = referencePackage,
                Matches = matches
            });
        }

        return packagesWithMatches;
    }
    
    /// <summary>
    /// Hosts with no *Module.cs file are skipped. For the rest, each newly added package that the
    /// host's project graph reaches, and that has a module file of its own, gets a
    /// replace-embedded-by-physical entry in the host module.
    /// </summary>
    private async Task AddReplaceWithPhysicalsAsync(Dictionary<PackageInfo,List<PackageInfoWithAnalyze>> hostPackagesWithNewlyAddedPackages)
    {
        foreach (var hostPackageWithNewlyAddedPackages in hostPackagesWithNewlyAddedPackages)
        {
            var hostPackage = hostPackageWithNewlyAddedPackages.Key;
            
            var abpModuleFile = FindAbpModuleOfPackage(hostPackage.Path);
            if (abpModuleFile != null)
            {
                var csProjFile = hostPackage.Path.Replace(".abppkg", ".csproj");

                var dependencies = hostPackageWithNewlyAddedPackages.Value;
                var transitiveDependencies = await AddReplaceWithPhysicalsRecursivelyAsync(csProjFile, dependencies);

                foreach (var transitiveDependency in transitiveDependencies)
                {
                    var dependencyAbpModuleFile = FindAbpModuleOfPackage(transitiveDependency.Path);

                    if (dependencyAbpModuleFile != null)
                    {
                        await _abpModuleFileManager.AddReplaceEmbeddedByPhysicalAsync(hostPackage.Path,
                            transitiveDependency.Path, abpModuleFile, dependencyAbpModuleFile);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A *Module.cs file directly in the package folder is preferred; otherwise the first one in
    /// any subfolder is used. The method returns null when there is none, and which file counts as
    /// first depends on the file system's listing order.
    /// </summary>
    private string FindAbpModuleOfPackage(string packagePath)
    {
        var directory = FileSystem.Path.GetDirectoryName(packagePath);

        return FileSystem.Directory.GetFiles(directory, "*Module.cs", SearchOption.TopDirectoryOnly)
                   .FirstOrDefault() ??
               FileSystem.Directory.GetFiles(directory, "*Module.cs", SearchOption.AllDirectories).FirstOrDefault();
    }

    /// <summary>
    /// Walks the project reference graph starting at csProjFile. It returns those dependencies
    /// whose .csproj is referenced at any level, with duplicate paths dropped.
    /// </summary>
    private async Task<List<PackageInfoWithAnalyze>> AddReplaceWithPhysicalsRecursivelyAsync(string csProjFile,
        List<PackageInfoWithAnalyze> dependencies, int depth = 0)
    {
        var newDependenciesToReplaceWithPhysicals = new List<PackageInfoWithAnalyze>();

        // The depth cap of 20 ends the walk on cyclic or very deep graphs, and a missing project
        // file contributes nothing.
        if (depth > 20 || !FileSystem.File.Exists(csProjFile))
        {
            return newDependenciesToReplaceWithPhysicals;
        }

        var projectDependencies = (await _csprojFileManager.GetDependencyListAsync(csProjFile))
            .Where(x => x.Type == ReferenceType.Project).ToList();

        foreach (var dependency in dependencies)
        {
            // This is an exact string comparison, so the csproj reference path and the
            // .abppkg-derived path must use the same form to match.
            if (projectDependencies.Any(x => x.Path == dependency.Path.Replace(".abppkg", ".csproj")) &&
                newDependenciesToReplaceWithPhysicals.All(x => x.Path != dependency.Path))
            {
                newDependenciesToReplaceWithPhysicals.Add(dependency);
            }
        }

        // A project reachable along several paths is walked once per path; the depth cap bounds
        // this, and the path filter keeps the result free of duplicates.
        foreach (var projectDependency in projectDependencies)
        {
            var newTransitiveDependencies =
                await AddReplaceWithPhysicalsRecursivelyAsync(projectDependency.Path, dependencies, depth + 1);

            newDependenciesToReplaceWithPhysicals.AddRange(
                newTransitiveDependencies.Where(x =>
                    newDependenciesToReplaceWithPhysicals.All(y => y.Path != x.Path)));
        }

        return newDependenciesToReplaceWithPhysicals;
    }
    
    /// <summary>
    /// The notes file is looked up only in the folder that contains the reference module file, not
    /// in its subfolders.
    /// </summary>
    public async Task<string> GetInstallationNotesOrNullAsync(string referenceModulePath)
    {
        var referenceModuleInstallationNotesFile = FileSystem.Path.Combine(
            FileSystem.Path.GetDirectoryName(referenceModulePath),
            "InstallationNotes.md"
        );
        
        if (!FileSystem.File.Exists(referenceModuleInstallationNotesFile))
        {
            return null;
        }

        return await FileSystem.File.ReadAllTextAsync(referenceModuleInstallationNotesFile);
    }

    public async Task<bool> HasAngularProjectAsync(string referenceModulePath)
    {
        return await FindAngularConfigurationOfModuleAsync(referenceModulePath) != null;
    }

    public async Task<bool> IsAngularProjectAlreadyInstalledAsync(string targetAngularFolder, string referenceModulePath)
    {
        var referenceModuleAngularSettingsPath = await FindAngularConfigurationOfModuleAsync(referenceModulePath);

        if (referenceModuleAngularSettingsPath == null)
        {
            return false;
        }

        return await _angularModuleInstaller.IsInstalledLocallyAsync(targetAngularFolder,
            await FileSystem.File.ReadAllTextAsync(referenceModuleAngularSettingsPath));
    }

    /// <summary>
    /// Searches the reference module's folder and all its subfolders, and returns the first match
    /// or null.
    /// </summary>
    public async Task<string> FindAngularConfigurationOfModuleAsync(string referenceModulePath)
    {
        return FileSystem.Directory.GetFiles(
                FileSystem.Path.GetDirectoryName(referenceModulePath),
                "AngularInstallationInfo.json",
                SearchOption.AllDirectories)
            .FirstOrDefault();
    }

    /// <summary>
    /// Options must be non-null here. "AngularProjects" holds pipe-separated values, and each value
    /// is passed to the Angular installer with the same configuration text; for example, "a|b"
    /// gives two InstallAsync calls.
    /// </summary>
    private async Task AddAngularPackageAsync(string referenceModulePath, Dictionary<string, string> options)
    {
        if (!options.ContainsKey("AngularProjects") || !await HasAngularProjectAsync(referenceModulePath))
        {
            return;
        }

        var angularProjects = options["AngularProjects"].Split("|");
        if (angularProjects.Any()){
            var referenceModuleAngularSettingsPath = await FindAngularConfigurationOfModuleAsync(referenceModulePath);
            var angularConfig =
                await FileSystem.File.ReadAllTextAsync(referenceModuleAngularSettingsPath);

            foreach (var angularProject in angularProjects)
            {
                await _angularModuleInstaller.InstallAsync(angularProject, angularConfig,
                    null, referenceModulePath);
            }
        }
    }

    /// <summary>
    /// Prefers the first *Module.cs file whose text mentions both AbpModule and
    /// Volo.Abp.Modularity. Otherwise it falls back to the first candidate, or to null when the
    /// folder tree has none.
    /// </summary>
    private async Task<string> FindAbpModuleFileAsync(string directory)
    {
        var canditates = FileSystem.Directory.GetFiles(directory,
            "*Module.cs", SearchOption.AllDirectories);

        foreach (var canditate in canditates)
        {
            var content = await FileSystem.File.ReadAllTextAsync(canditate);
            if (content.Contains("AbpModule", StringComparison.OrdinalIgnoreCase) && 
                content.Contains("Volo.Abp.Modularity", StringComparison.CurrentCultureIgnoreCase))
            {
                return canditate;
            }
        }
        
        return canditates.FirstOrDefault();
    }
    
    /// <summary>
    /// Uses the same quoted project file name substring test as UninstallInternalAsync.
    /// </summary>
    private async Task<bool> IsReferencePackageInstalled(PackageInfo targetModulePackage, PackageInfo referenceModulePackage)
    {
        var targetCsprojContent = await FileSystem.File.ReadAllTextAsync(
            targetModulePackage.Path.Replace(".abppkg", ".csproj"));
        
        return targetCsprojContent.Contains(referenceModulePackage.Name + ".csproj\"");
    }
    
    private MemoryStream GenerateStreamFromString(string s)
    {
        var stream = new MemoryStream();
        var writer = new StreamWriter(stream);
        writer.Write(s);
        writer.Flush();
        stream.Position = 0;
        return stream;
    }
}
