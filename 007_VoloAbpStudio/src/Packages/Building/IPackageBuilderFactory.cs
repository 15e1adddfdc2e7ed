/*
 * Contract that creates an IPackageBuilder by name, given a service provider.
 */
using System;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Packages.Building;

public interface IPackageBuilderFactory
{
    Task<IPackageBuilder> CreateAsync(IServiceProvider serviceProvider, string name);
}
