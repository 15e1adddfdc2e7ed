/*
 * Holds the solution root folder for an upgrade availability check, fixed once at construction.
 */
using JetBrains.Annotations;

namespace Volo.Abp.Studio.Modifying.Upgrading;

public class SolutionUpgradeAvailabilityContext
{
    public string RootFolder { get; private set; }

    public SolutionUpgradeAvailabilityContext([NotNull] string rootFolder)
    {
        RootFolder = rootFolder;
    }
}
