/*
 * Contract for editing a package's references and proxy records: adding project or package
 * references, listing current and potential references, removing a reference, and adding or
 * updating C# and JavaScript proxy records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages.Proxy;
using Volo.Abp.Studio.Packages.Referencing;

namespace Volo.Abp.Studio.Packages;

public interface IPackageManager
{
    Task AddReferenceAsync(
        string targetProjectPath,
        string referenceProjectPath,
        Dictionary<string, string> options);

    /// <summary>
    /// Adds one package reference by name and version; AddPackageReferencesAsync below does the
    /// same for a list of PackageReferenceInfo items.
    /// </summary>
    Task AddPackageReferenceAsync(
        string targetPackagePath,
        string packageName,
        string version);

    Task AddPackageReferencesAsync(
        string targetPackagePath,
        List<PackageReferenceInfo> packages);
    
    Task<List<PackageDependency>> GetReferencesAsync(
        string projectPath);
    
    /// <summary>
    /// Takes a solution or module path as scope plus the project whose potential references are
    /// listed.
    /// </summary>
    Task<List<PackageReferencePotential>> GetPotentialReferenceListAsync(
        string solutionOrModulePath,
        string projectPath);

    /// <summary>
    /// abpModuleName is optional and defaults to null.
    /// </summary>
    Task RemoveReferenceAsync(
        string targetPackagePath,
        string referencePackageNameOrPath,
        string abpModuleName = null);
    
    Task AddOrUpdateCsharpProxyRecordAsync(
        string targetPackagePath,
        PackageCsharpProxyRecord record);
    
    Task AddOrUpdateJavascriptProxyRecordAsync(
        string targetPackagePath,
        PackageJavascriptProxyRecord record);
}
