/*
 * Picks the referencer type registered for a package type and resolves it from the caller's
 * service provider, falling back to DefaultReferencer.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Packages.Referencing.Referencers;

namespace Volo.Abp.Studio.Packages.Referencing;

public class PackageReferencerFactory : IPackageReferencerFactory, ITransientDependency
{
    private readonly PackageReferencerOptions _options;

    public PackageReferencerFactory(IOptions<PackageReferencerOptions> options)
    {
        _options = options.Value;
    }

    public Task<IPackageReferencer> CreateAsync(IServiceProvider serviceProvider, string packageType)
    {
        Check.NotNull(serviceProvider, nameof(serviceProvider));

        // A null package type or one with no entry (GetOrDefault yields null) selects
        // DefaultReferencer; a mapped type must be registered in the provider, or
        // GetRequiredService throws.
        var referencerType = packageType != null ? _options.Referencers.GetOrDefault(packageType) : null;
        if (referencerType == null)
        {
            return Task.FromResult((IPackageReferencer)serviceProvider.GetRequiredService(typeof(DefaultReferencer)));
        }

        return Task.FromResult((IPackageReferencer)serviceProvider.GetRequiredService(referencerType));
    }
}
