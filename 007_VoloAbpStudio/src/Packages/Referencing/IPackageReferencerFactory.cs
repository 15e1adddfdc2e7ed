/*
 * Contract that creates an IPackageReferencer for a package type string, given a service provider.
 */
using System;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Packages.Referencing;

public interface IPackageReferencerFactory
{
    Task<IPackageReferencer> CreateAsync(IServiceProvider serviceProvider, string packageType);
}
