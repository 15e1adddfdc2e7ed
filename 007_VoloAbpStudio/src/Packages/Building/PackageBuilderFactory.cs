/*
 * Resolves the package builder registered under a template name: the name is looked up in
 * PackageBuilderOptions.Builders, and the configured builder type is created from the caller's
 * service provider.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Packages.Building;

public class PackageBuilderFactory : IPackageBuilderFactory, ITransientDependency
{
    private readonly PackageBuilderOptions _options;

    public PackageBuilderFactory(IOptions<PackageBuilderOptions> options)
    {
        _options = options.Value;
    }

    public Task<IPackageBuilder> CreateAsync(IServiceProvider serviceProvider, string name)
    {
        Check.NotNull(serviceProvider, nameof(serviceProvider));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        // The lookup uses the dictionary's default comparer, so the name must match a key exactly;
        // a missing key yields null and the exception below.
        var builderConfiguration = _options.Builders.GetOrDefault(name);
        if (builderConfiguration == null)
        {
            throw new AbpStudioException("AbpStudio:UndefinedPackageTemplate")
                .WithData("Name", name);
        }

        // The builder type must be resolvable from serviceProvider, or GetRequiredService throws.
        return Task.FromResult((IPackageBuilder)serviceProvider.GetRequiredService(builderConfiguration.BuilderType));
    }
}
