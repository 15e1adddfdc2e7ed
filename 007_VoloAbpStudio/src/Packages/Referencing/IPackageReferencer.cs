/*
 * Transient-registered contract that builds references from a PackageReferencerContext.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Packages.Referencing;

public interface IPackageReferencer : ITransientDependency
{
    Task BuildAsync(PackageReferencerContext context);
}
