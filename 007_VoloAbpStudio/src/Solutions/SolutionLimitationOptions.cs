/*
 * Holds per-license caps on modules, packages, runner profiles, runner applications and tunnel
 * profiles. SetLimitations replaces the whole stored set. GetCurrentLimitationDefinition looks up
 * the license type held by StudioModelHandler. A license with no entry gets a new definition with
 * every cap at int.MaxValue.
 */
using System.Collections.ObjectModel;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.Solutions;

public class SolutionLimitationDefinition
{
    public StudioLicenseType LicenseType { get; }
    public int MaxModuleCount { get; }
    public int MaxPackageCount { get; }
    public int MaxRunnerProfileCount { get; }
    public int MaxRunnerApplicationCount { get; }
    public int MaxTunnelProfileCount { get; }
    
    /// <summary>
    /// Any cap left out stays at int.MaxValue. For example, passing only maxModuleCount 3 limits
    /// modules and nothing else.
    /// </summary>
    public SolutionLimitationDefinition(
        StudioLicenseType licenseType,
        int maxModuleCount = int.MaxValue,
        int maxPackageCount = int.MaxValue,
        int maxRunnerProfileCount = int.MaxValue,
        int maxRunnerApplicationCount = int.MaxValue,
        int maxTunnelProfileCount = int.MaxValue)
    {
        LicenseType = licenseType;
        MaxModuleCount = maxModuleCount;
        MaxPackageCount = maxPackageCount;
        MaxRunnerProfileCount = maxRunnerProfileCount;
        MaxRunnerApplicationCount = maxRunnerApplicationCount;
        MaxTunnelProfileCount = maxTunnelProfileCount;
    }
}

public class SolutionLimitationOptions
{
    private IReadOnlyCollection<SolutionLimitationDefinition> Definitions { get; set; } = new List<SolutionLimitationDefinition>();

    public void SetLimitations(IList<SolutionLimitationDefinition> definitions)
    {
        // Collection wraps the given list rather than copying it, so later edits to that list show
        // through.
        Definitions = new Collection<SolutionLimitationDefinition>(definitions);
    }

    public SolutionLimitationDefinition GetCurrentLimitationDefinition()
    {
        return GetLimitationByLicenseType(StudioModelHandler.LicenseType);
    }
    
    private SolutionLimitationDefinition GetLimitationByLicenseType(StudioLicenseType licenseType)
    {
        // If several entries share one license type, the first in list order wins.
        var definition = Definitions.FirstOrDefault(d => d.LicenseType == licenseType);

        if (definition == null)
        {
            return new SolutionLimitationDefinition(
                licenseType
            );
        }

        return definition;
    }
}
