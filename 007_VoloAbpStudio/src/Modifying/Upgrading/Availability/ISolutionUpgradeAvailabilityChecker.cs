/*
 * Declares checking, from a context, whether a solution upgrade is available.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modifying.Upgrading.Availability;

public interface ISolutionUpgradeAvailabilityChecker
{
    Task<bool> CheckAsync(SolutionUpgradeAvailabilityContext context);
}
