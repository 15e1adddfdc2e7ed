/*
 * Transient-registered contract that computes a package type string from a package path and name.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Packages;

public interface IPackageTypeFinder : ITransientDependency
{
    Task<string> CalculatePackageTypeAsync(string packagePath, string packageName);
}
