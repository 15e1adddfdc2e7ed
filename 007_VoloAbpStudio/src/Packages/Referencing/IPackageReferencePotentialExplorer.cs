/*
 * Contract that lists PackageReferencePotential entries for a package path within a solution or
 * module path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Packages.Referencing;

public interface IPackageReferencePotentialExplorer
{
    Task<List<PackageReferencePotential>> ExploreAsync(
        string solutionOrModulePath,
        string packagePath);
}
