/*
 * Each operation is passed to one collaborator: NuGet references, dependency lists and reference
 * removal go to the .csproj manager on the path that EnsureCsprojPath gives, proxy records go to
 * the .abppkg file manager, and potential-reference queries go to the explorer. Adding a project
 * reference takes the longest path: it checks the module's potential list, loads both packages,
 * then runs a role-specific referencer inside a fresh service scope. Removal edits the .csproj
 * first and the module class second. No state is kept between calls apart from the injected
 * services.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages.Proxy;
using Volo.Abp.Studio.Packages.Referencing;

namespace Volo.Abp.Studio.Packages;

/// <summary>
/// Adds and removes the references of a package (.abppkg path). A project reference is made by the
/// referencer registered for the referenced package's role (PackageReferencerOptions), which also
/// adds the [DependsOn] of its module class.
/// </summary>
public class PackageManager : StudioDomainServiceBase, IPackageManager
{
    private readonly IPackageInfoLoader _packageInfoLoader;
    private readonly IPackageReferencerFactory _packageReferencerFactory;
    private readonly IPackageReferencePotentialExplorer _packageReferencePotentialExplorer;
    private readonly ICsprojFileManager _csprojFileManager;
    private readonly IAbpModuleFileManager _abpModuleFileManager;
    private readonly PackageFileManager _packageFileManager;
    /// <summary>
    /// AddReferenceAsync uses this to create one scope per call, so the referencer and whatever it
    /// resolves live only for that call.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public PackageManager(
        IPackageInfoLoader packageInfoLoader,
        IPackageReferencerFactory packageReferencerFactory,
        IPackageReferencePotentialExplorer packageReferencePotentialExplorer,
        ICsprojFileManager csprojFileManager,
        IAbpModuleFileManager abpModuleFileManager,
        PackageFileManager packageFileManager,
        IServiceScopeFactory serviceScopeFactory)
    {
        _packageInfoLoader = packageInfoLoader;
        _packageReferencerFactory = packageReferencerFactory;
        _packageReferencePotentialExplorer = packageReferencePotentialExplorer;
        _csprojFileManager = csprojFileManager;
        _abpModuleFileManager = abpModuleFileManager;
        _packageFileManager = packageFileManager;
        _serviceScopeFactory = serviceScopeFactory;
    }

    /// <summary>
    /// When the target belongs to a module, the reference is checked first as
    /// PackageReferencePotentialExplorer classifies it: a circular or existing reference is refused.
    /// </summary>
    public async Task AddReferenceAsync(string targetProjectPath, string referenceProjectPath, Dictionary<string, string> options)
    {
        Check.NotNullOrWhiteSpace(targetProjectPath, nameof(targetProjectPath));
        Check.NotNullOrWhiteSpace(referenceProjectPath, nameof(referenceProjectPath));

        // Only a target inside a module, meaning an .abpmdl is found from its folder, gets the
        // circular and existing checks. A target with no module file goes straight to loading,
        // with no compatibility check.
        var modulePath = FileSystem.FindFileUpwards("*.abpmdl", FileSystem.Path.GetDirectoryName(targetProjectPath));
        if (modulePath != null)
        {
            // The match is an exact string comparison of paths, so the same project written with
            // other casing or separators gives null. A null potential passes both checks below.
            var potential = (await _packageReferencePotentialExplorer.ExploreAsync(modulePath, targetProjectPath))
                .FirstOrDefault(p => p.Path == referenceProjectPath);

            if (potential?.Compatibility == PackageReferenceCompatibility.CircularDependency)
            {
                throw new AbpStudioException("AbpStudio:CircularPackageReference", logLevel: LogLevel.Information)
                    .WithData("Package", potential.Name);
            }

            if (potential?.Compatibility == PackageReferenceCompatibility.AlreadyReferenced)
            {
                throw new AbpStudioException("AbpStudio:PackageAlreadyReferenced", logLevel: LogLevel.Information)
                    .WithData("Package", potential.Name);
            }
        }

        var targetPackage = await _packageInfoLoader.LoadAsync(targetProjectPath);
        var referencePackage = await _packageInfoLoader.LoadAsync(referenceProjectPath);

        // This is a using declaration, so the scope is disposed when the method returns, after
        // BuildAsync has finished.
        using var scope = _serviceScopeFactory.CreateScope();
        // The referencer is picked by the role of the referenced package, not of the target. Role
        // is only asserted non-null with !, so a package without a role reaches the factory as
        // null.
        var referencer = await _packageReferencerFactory.CreateAsync(scope.ServiceProvider, referencePackage.Role!);
        await referencer.BuildAsync(new PackageReferencerContext(targetPackage, referencePackage, options));
    }

    public async Task AddPackageReferenceAsync(string targetPackagePath, string packageName, string version)
    {
        await _csprojFileManager.AddPackageReferenceAsync(targetPackagePath.EnsureCsprojPath(), packageName, version);
    }

    /// <summary>
    /// References are added one at a time in list order. If one fails, the earlier ones stay in the
    /// .csproj and the later ones are never added. An empty list does nothing.
    /// </summary>
    public async Task AddPackageReferencesAsync(string targetPackagePath, List<PackageReferenceInfo> packages)
    {
        foreach (var package in packages)
        {
            await AddPackageReferenceAsync(targetPackagePath, package.Name, package.Version);
        }
    }

    public async Task<List<PackageDependency>> GetReferencesAsync(string projectPath)
    {
        return await _csprojFileManager.GetDependencyListAsync(projectPath.EnsureCsprojPath());
    }

    public async Task<List<PackageReferencePotential>> GetPotentialReferenceListAsync(string solutionOrModulePath, string projectPath)
    {
        return await _packageReferencePotentialExplorer.ExploreAsync(solutionOrModulePath, projectPath);
    }

    /// <summary>
    /// Removes the reference from the project file and, when a module class name is given, its
    /// [DependsOn] from the target's module class.
    /// </summary>
    public async Task RemoveReferenceAsync(string targetPackagePath, string referencePackageNameOrPath, string? abpModuleName = null)
    {
        // The project-file edit happens before the early return, so it runs even when no module
        // class name is given.
        await _csprojFileManager.RemoveReferenceAsync(targetPackagePath.EnsureCsprojPath(), referencePackageNameOrPath);

        if (string.IsNullOrWhiteSpace(abpModuleName))
        {
            return;
        }

        // The module class is the first *Module.cs directly in the package folder, else the first
        // match at any depth below it. With several files at the same level, whichever GetFiles
        // lists first is used.
        var directory = FileSystem.Path.GetDirectoryName(targetPackagePath)!;
        var abpModuleFile = FileSystem.Directory.GetFiles(directory, "*Module.cs", SearchOption.TopDirectoryOnly).FirstOrDefault()
                            ?? FileSystem.Directory.GetFiles(directory, "*Module.cs", SearchOption.AllDirectories).FirstOrDefault();
        // When no module class is found, the [DependsOn] is left in place and no error is raised.
        if (abpModuleFile != null)
        {
            await _abpModuleFileManager.RemoveDependencyAsync(abpModuleFile, abpModuleName);
        }
    }

    /// <summary>
    /// The target path is passed on as given, not converted to a .csproj path, because the record
    /// is written to the package file.
    /// </summary>
    public async Task AddOrUpdateCsharpProxyRecordAsync(string targetPackagePath, PackageCsharpProxyRecord record)
    {
        await _packageFileManager.CreateOrUpdateCsharpProxyAsync(targetPackagePath, record.ApplicationName, record.Module,
            record.Folder, record.Url, record.ServiceType, record.WithoutContracts);
    }

    /// <summary>
    /// This mirrors the C# record, but with Output in place of Folder and no WithoutContracts flag.
    /// </summary>
    public async Task AddOrUpdateJavascriptProxyRecordAsync(string targetPackagePath, PackageJavascriptProxyRecord record)
    {
        await _packageFileManager.CreateOrUpdateJavascriptProxyAsync(targetPackagePath, record.ApplicationName, record.Module,
            record.Output, record.Url, record.ServiceType);
    }
}
