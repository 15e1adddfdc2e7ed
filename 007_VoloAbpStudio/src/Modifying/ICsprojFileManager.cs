using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Modifying;

/// <summary>
/// Reads and edits .csproj files: project and package references, target frameworks and the ABP
/// version the project uses.
/// </summary>
public interface ICsprojFileManager
{
    Task<List<PackageDependency>> GetDependencyListAsync(string csprojPath);

    Task AddProjectReferenceAsync(string csprojPath, string referenceCsprojPath);

    Task AddPackageReferenceAsync(string csprojPath, string packageName, string version);

    /// <summary>Removes a package reference by name or a project reference by path (or project name).</summary>
    Task RemoveReferenceAsync(string csprojPath, string referenceNameOrPath);

    Task ChangePackageVersionAsync(string csprojPath, string version, string[] packageNames);

    Task<bool> ConvertPackageReferenceToProjectReferenceAsync(string csprojPath, string referenceCsprojPath);

    Task AddAssemblyVersionAsync(string csprojPath, string version);

    Task AddCopyLocalLockFileAssembliesAsync(string csprojPath);

    Task<List<string>> GetTargetFrameworksAsync(string csprojPath);

    Task<string?> GetAbpVersionAsync(string csprojPath);

    Task<string?> GetAbpVersionOfSolutionAsync(string moduleOrSolutionPath);
}
