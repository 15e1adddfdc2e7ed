/*
 * Finds the upgrader for a template type. It looks up the type registered under that key in
 * SolutionUpgradingOptions.Upgraders, then resolves an instance from the service provider the
 * caller passes in.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modifying.Upgrading;

public class SolutionUpgraderFactory : ITransientDependency
{
    private readonly SolutionUpgradingOptions _options;

    public SolutionUpgraderFactory(
        IOptions<SolutionUpgradingOptions> options)
    {
        _options = options.Value;
    }

    public ISolutionUpgrader Create(IServiceProvider serviceProvider, string templateType)
    {
        Check.NotNull(serviceProvider, nameof(serviceProvider));
        Check.NotNull(templateType, nameof(templateType));

        // GetOrDefault returns null for a key that is not registered, so an unknown template type
        // gives a null upgrader instead of an exception.
        var upgraderType = _options.Upgraders.GetOrDefault(templateType);

        if (upgraderType == null)
        {
            return null;
        }

        // If the registered type is not in the container, GetRequiredService throws. If it does
        // not implement ISolutionUpgrader, the cast throws.
        return (ISolutionUpgrader)serviceProvider.GetRequiredService(upgraderType);
    }
}
