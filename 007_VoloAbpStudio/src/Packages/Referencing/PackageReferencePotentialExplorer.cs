/*
 * Lists every package in a solution or module except the target and labels each with how the
 * target could reference it. Labels are assigned as a cascade: each detector sees only packages
 * still labelled None, so the first match wins, in the order circular dependency, already
 * referenced, indirectly referenced, DDD compatible, test project. Anything left is marked
 * Compatible. Dependencies come from .csproj project references mapped to .abppkg paths that exist
 * on disk, and transitive searches stop at a fixed depth.
 */
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.Packages.Referencing;

public class PackageReferencePotentialExplorer : StudioDomainServiceBase, IPackageReferencePotentialExplorer
{
    private readonly ISolutionStore _solutionStore;
    private readonly IModuleStore _moduleStore;
    private readonly IPackageInfoLoader _packageInfoLoader;
    private readonly ICsprojFileManager _csprojFileManager;

    public PackageReferencePotentialExplorer(ISolutionStore solutionStore, IModuleStore moduleStore, IPackageInfoLoader packageInfoLoader, ICsprojFileManager csprojFileManager)
    {
        _solutionStore = solutionStore;
        _moduleStore = moduleStore;
        _packageInfoLoader = packageInfoLoader;
        _csprojFileManager = csprojFileManager;
    }

    /// <summary>
    /// A path ending in .abpsln (case-sensitive) is treated as a solution and every module in it is
    /// scanned; any other path is loaded as one module.
    /// </summary>
    public async Task<List<PackageReferencePotential>> ExploreAsync(string solutionOrModulePath, string packagePath)
    {
        if (solutionOrModulePath.EndsWith(".abpsln"))
        {
            return await ExploreSolutionAsync(solutionOrModulePath, packagePath);
        }

        return await ExploreModuleAsync(solutionOrModulePath, packagePath);
    }

    private async Task<List<PackageReferencePotential>> ExploreModuleAsync(string modulePath, string packagePath)
    {
        var packages = await GetAllPackagesFromModuleAsync(modulePath);
        return await ExploreAsync(packagePath, packages);
    }

    private async Task<List<PackageReferencePotential>> ExploreSolutionAsync(string solutionPath, string packagePath)
    {
        var packages = await GetAllPackagesFromSolutionAsync(solutionPath);
        return await ExploreAsync(packagePath, packages);
    }

    /// <summary>
    /// Example: target A references B, B references C, D references A, and E has role lib.test with
    /// no suggested-type match. D becomes CircularDependency, B AlreadyReferenced, C
    /// IndirectlyReferenced through B, E TestProjectReferenceCompatible, and the rest Compatible.
    /// Each detector gets a fresh uncategorized list, so reordering these pairs changes which label
    /// wins.
    /// </summary>
    private async Task<List<PackageReferencePotential>> ExploreAsync(string targetPackagePath, List<PackageInfo> packages)
    {
        // Drops the target so it is never offered as a reference to itself; the caller's list is
        // changed in place.
        packages.RemoveAll(p => p.Path == targetPackagePath);

        var packagesWithCompability = packages.Select(p => new PackageReferencePotential
        {
            Path = p.Path,
            Name = PackageHelper.GetNameFromPath(p.Path),
            Compatibility = PackageReferenceCompatibility.None
        }).ToList();

        var targetPackageDependencies = await GetProjectDependencies(targetPackagePath);
        var circularDependencyProjects = await DetectCircularDependencies(targetPackagePath, SelectUncategorizedPackages(packagesWithCompability, packages));
        ChangeCompabilities(packagesWithCompability, circularDependencyProjects, PackageReferenceCompatibility.CircularDependency);
        var alreadyReferencedProjects = await DetectDirectlyReferencedProjects(targetPackageDependencies, SelectUncategorizedPackages(packagesWithCompability, packages));
        ChangeCompabilities(packagesWithCompability, alreadyReferencedProjects, PackageReferenceCompatibility.AlreadyReferenced);
        var indirectlyReferencedProjects = await DetectIndirectlyReferencedProjects(targetPackageDependencies, SelectUncategorizedPackages(packagesWithCompability, packages));
        ChangeCompabilities(packagesWithCompability, indirectlyReferencedProjects, PackageReferenceCompatibility.IndirectlyReferenced);
        var dddCompatibleProjects = await DetectDDDCompatibleProjects(targetPackagePath, SelectUncategorizedPackages(packagesWithCompability, packages));
        ChangeCompabilities(packagesWithCompability, dddCompatibleProjects, PackageReferenceCompatibility.DDDCompatible);
        var testProjectReferenceCompatible = await DetectTestProjects(SelectUncategorizedPackages(packagesWithCompability, packages));
        ChangeCompabilities(packagesWithCompability, testProjectReferenceCompatible, PackageReferenceCompatibility.TestProjectReferenceCompatible);
        ChangeCompabilities(packagesWithCompability, SelectUncategorizedPackages(packagesWithCompability, packages).Select(p => p.Path).ToList(), PackageReferenceCompatibility.Compatible);
        return packagesWithCompability;
    }

    /// <summary>
    /// Overwrites the label of every entry whose path is in projects, whatever it held. Earlier
    /// labels survive only because callers pass paths taken from the uncategorized list. Duplicate
    /// paths are harmless.
    /// </summary>
    private void ChangeCompabilities(List<PackageReferencePotential> packagesWithCompability, List<string> projects, PackageReferenceCompatibility compatibility)
    {
        foreach (var package in packagesWithCompability)
        {
            if (projects.Contains(package.Path))
            {
                package.Compatibility = compatibility;
            }
        }
    }

    /// <summary>
    /// First cannot fail here because both lists are built from the same packages after the target
    /// is removed.
    /// </summary>
    private List<PackageInfo> SelectUncategorizedPackages(List<PackageReferencePotential> packagesWithCompability, List<PackageInfo> projects)
    {
        var uncategorized = new List<PackageInfo>();
        foreach (var project in projects)
        {
            if (packagesWithCompability.First(p => project.Path == p.Path).Compatibility == PackageReferenceCompatibility.None)
            {
                uncategorized.Add(project);
            }
        }

        return uncategorized;
    }

    /// <summary>
    /// A candidate is already referenced when its .abppkg path is one of the target's direct
    /// project dependencies.
    /// </summary>
    private async Task<List<string>> DetectDirectlyReferencedProjects(List<string> targetPackageDependencies, List<PackageInfo> packages)
    {
        return packages
            .Where(p => targetPackageDependencies.Any(pd => pd == p.Path))
            .Select(p => p.Path)
            .ToList();
    }

    /// <summary>
    /// A candidate is indirectly referenced when some direct dependency of the target reaches it
    /// transitively. The memo is new for each candidate but shared across that candidate's
    /// searches, and a candidate reached from several dependencies is added more than once.
    /// </summary>
    private async Task<List<string>> DetectIndirectlyReferencedProjects(List<string> targetPackageDependencies, List<PackageInfo> packages)
    {
        var indirectlyReferencedProjects = new List<string>();
        foreach (var package in packages)
        {
            var checkedProjects = new Dictionary<string, bool>();
            foreach (var targetPackageDependency in targetPackageDependencies)
            {
                if (await SearchDependencyRecursivelyAsync(package.Path, targetPackageDependency, checkedProjects))
                {
                    indirectlyReferencedProjects.Add(package.Path);
                }
            }
        }

        return indirectlyReferencedProjects;
    }

    /// <summary>
    /// A candidate is circular when it already reaches the target, so referencing it would close a
    /// loop; one memo serves all candidates because the wanted project is always the target.
    /// </summary>
    private async Task<List<string>> DetectCircularDependencies(string targetPackagePath, List<PackageInfo> packages)
    {
        var circularDependencies = new List<string>();
        var checkedProjects = new Dictionary<string, bool>();
        foreach (var package in packages)
        {
            if (await SearchDependencyRecursivelyAsync(targetPackagePath, package.Path, checkedProjects))
            {
                circularDependencies.Add(package.Path);
            }
        }

        return circularDependencies;
    }

    /// <summary>
    /// Depth-first search for whether currentProject reaches wantedProject; a memo hit returns the
    /// stored value without expanding again.
    /// </summary>
    private async Task<bool> SearchDependencyRecursivelyAsync(string wantedProject, string currentProject, Dictionary<string, bool> checkedProjects, int depth = 0)
    {
        if (checkedProjects.TryGetValue(currentProject, out var checkedProject))
        {
            return checkedProject;
        }

        // Depths 0 to 5 are expanded, so chains of up to six references are followed: in
        // A→B→C→D→E→F→G, G is found in F's list at depth 5.
        if (depth > 5)   // Max search depth 5
        {
            return false;
        }

        var dependencies = await GetProjectDependencies(currentProject);
        if (dependencies.Contains(wantedProject))
        {
            return true;
        }

        foreach (var currentProjectDependency in dependencies)
        {
            if (await SearchDependencyRecursivelyAsync(wantedProject, currentProjectDependency, checkedProjects, depth + 1))
            {
                return true;
            }

            // Records a failed subtree as false; a true result returns earlier, so the memo only
            // ever holds false.
            if (!checkedProjects.ContainsKey(currentProjectDependency))
            {
                checkedProjects.Add(currentProjectDependency, false);
            }
        }

        return false;
    }

    /// <summary>
    /// Exact role match, so other test roles are not picked up.
    /// </summary>
    private async Task<List<string>> DetectTestProjects(List<PackageInfo> packages)
    {
        return packages.Where(x => x.Role == "lib.test")
            .Select(x => x.Path)
            .ToList();
    }

    /// <summary>
    /// A candidate matches when the installation types suggested for its role include the target's
    /// role; a blank target role yields no matches.
    /// </summary>
    private async Task<List<string>> DetectDDDCompatibleProjects(string targetPackagePath, List<PackageInfo> packages)
    {
        var dddCompatibleProjects = new List<string>();
        var targetPackageRole = (await _packageInfoLoader.LoadAsync(targetPackagePath)).Role;
        if (string.IsNullOrWhiteSpace(targetPackageRole))
        {
            return dddCompatibleProjects;
        }

        foreach (var package in packages)
        {
            if (PackageTypes.GetSuggestedInstallationType(package.Role).Contains(targetPackageRole))
            {
                dddCompatibleProjects.Add(package.Path);
            }
        }

        return dddCompatibleProjects;
    }

    private async Task<List<PackageInfo>> GetAllPackagesFromSolutionAsync(string solutionPath)
    {
        var solution = await _solutionStore.GetAsync(solutionPath);
        var packages = new List<PackageInfo>();
        foreach (var module in solution.Modules.Values)
        {
            packages.AddRange(await GetAllPackagesFromModuleAsync(module.Path));
        }

        return packages;
    }

    /// <summary>
    /// Each package is reloaded from its path through the loader rather than taken from the
    /// module's stored entry.
    /// </summary>
    private async Task<List<PackageInfo>> GetAllPackagesFromModuleAsync(string modulePath)
    {
        var module = await _moduleStore.GetAsync(modulePath);
        var packages = new List<PackageInfo>();
        foreach (var packageInfo in module.Packages.Values)
        {
            var package = await _packageInfoLoader.LoadAsync(packageInfo.Path);
            packages.Add(package);
        }

        return packages;
    }

    /// <summary>
    /// Keeps project references only and maps each by stripping a trailing .csproj and appending
    /// .abppkg, e.g. Acme.Domain.csproj → Acme.Domain.abppkg. Paths with no such file are dropped,
    /// so plain projects never count as dependencies.
    /// </summary>
    private async Task<List<string>> GetProjectDependencies(string projectPath)
    {
        return (await _csprojFileManager.GetDependencyListAsync(PathHelper.EnsureCsprojPath(projectPath)))
            .Where(pd => pd.Type == ReferenceType.Project)
            .Select(pd => pd.Path
                .RemovePostFix(".csproj") + ".abppkg")
            .Where(p => FileSystem.File.Exists(p))
            .ToList();
    }
}
