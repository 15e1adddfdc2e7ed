// Stands in for the command-line host's package version lookup (namespace Volo.Abp.Cli.Version). It
// asks the enabled NuGet sources of the current folder's NuGet settings (NuGet.Protocol) for every
// version of the package and returns the newest one allowed; a source that can't be reached is
// skipped.
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Version;

public class PackageVersionCheckerService : ITransientDependency
{
    /// <summary>
    /// Stable versions always count; with includeNightly every prerelease counts too, with
    /// includeReleaseCandidates every prerelease not labelled "nightly". Null when no source knows
    /// the package.
    /// </summary>
    public async Task<LatestVersionInfo?> GetLatestVersionOrNullAsync(string packageId, bool includeNightly = false, bool includeReleaseCandidates = false)
    {
        var settings = Settings.LoadDefaultSettings(Directory.GetCurrentDirectory());
        var sources = new PackageSourceProvider(settings).LoadPackageSources().Where(s => s.IsEnabled);
        using var cacheContext = new SourceCacheContext();

        NuGetVersion? latestVersion = null;
        foreach (var source in sources)
        {
            IEnumerable<NuGetVersion> versions;
            try
            {
                var resource = await Repository.Factory.GetCoreV3(source).GetResourceAsync<FindPackageByIdResource>();
                versions = resource == null
                    ? []
                    : await resource.GetAllVersionsAsync(packageId, cacheContext, NullLogger.Instance, CancellationToken.None);
            }
            catch (Exception)
            {
                continue;
            }

            foreach (var version in versions.Where(v => !v.IsPrerelease || includeNightly ||
                                                        (includeReleaseCandidates && !v.Release.Contains("nightly", StringComparison.OrdinalIgnoreCase))))
            {
                if (latestVersion == null || version > latestVersion)
                {
                    latestVersion = version;
                }
            }
        }

        return latestVersion == null ? null : new LatestVersionInfo(latestVersion);
    }
}

public class LatestVersionInfo
{
    public SemanticVersion Version { get; }

    public LatestVersionInfo(SemanticVersion version)
    {
        Version = version;
    }
}
