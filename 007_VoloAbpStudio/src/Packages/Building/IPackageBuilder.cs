/*
 * Transient-registered contract that builds one or more PackageInfo results from a
 * PackageBuilderContext.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building;

public interface IPackageBuilder : ITransientDependency
{
    Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context);
}
