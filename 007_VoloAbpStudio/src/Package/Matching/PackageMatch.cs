using System.Collections.Generic;

namespace Volo.Abp.Studio.Package.Matching;

/// <summary>A package of a module to install, with the target packages that should reference it.</summary>
public class PackageMatch
{
    public PackageInfo Package { get; set; } = null!;

    public List<PackageInfo> Matches { get; set; } = new();
}

/// <summary>
/// The suggested targets of each package of a module, and the packages that targets already
/// reference.
/// </summary>
public class PackagesWithMatches
{
    public List<PackageMatch> PackageMatches { get; set; } = new();

    public List<PackageMatch> AlreadyInstalledPackages { get; set; } = new();
}
