/*
 * Looks up the availability checker type registered for a template type in
 * SolutionUpgradingOptions and resolves it from the given provider. It returns null when that
 * template has no checker configured.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modifying.Upgrading.Availability;

public class SolutionUpgradeAvailabilityFactory: ITransientDependency
{
    private readonly SolutionUpgradingOptions _options;
    
    public SolutionUpgradeAvailabilityFactory(IOptions<SolutionUpgradingOptions> options)
    {
        _options = options.Value;
    }

    public ISolutionUpgradeAvailabilityChecker? Create(IServiceProvider serviceProvider, string templateType)
    {
        Check.NotNull(serviceProvider, nameof(serviceProvider));
        Check.NotNull(templateType, nameof(templateType));
        
        var availabilityCheckerType = _options.AvailabilityCheckers.GetOrDefault(templateType);
        if (availabilityCheckerType == null)
        {
            return null;
        }

        // The type is resolved from the caller's provider, so it must be registered there.
        // GetRequiredService throws when it is not, and the cast fails if the type does not
        // implement ISolutionUpgradeAvailabilityChecker.
        return (ISolutionUpgradeAvailabilityChecker)Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService(serviceProvider, availabilityCheckerType);
    }
}
