/*
 * Contract for querying and downloading NuGet packages by id: sorted version sets, latest
 * versions, and existence checks, with flags for nightly builds, release candidates and
 * restricting to public NuGet.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NuGet.Versioning;

namespace Volo.Abp.Studio.Nuget;

public interface INugetPackageManager
{
    /// <summary>
    /// version defaults to null and useOnlyPublicNuGet to false.
    /// </summary>
    Task DownloadAsync(string packageId, string version = null, bool useOnlyPublicNuGet = false);

    /// <summary>
    /// Returns a SortedSet, so versions come back ordered by NuGetVersion comparison with
    /// duplicates removed.
    /// </summary>
    Task<SortedSet<NuGetVersion>> GetVersionsAsync(
        string packageId,
        bool includeNightly = false);

    Task<SortedSet<NuGetVersion>> FindVersionsAsync(
        string packageId,
        bool includeNightly = false,
        bool useOnlyPublicNuGet = false);

    /// <summary>
    /// All three flags default to false here and in FindLatestVersionAsync.
    /// </summary>
    Task<NuGetVersion> GetLatestVersionAsync(
        string packageId,
        bool includeNightly = false,
        bool includeReleaseCandidates = false,
        bool useOnlyPublicNuGet = false);
    
    Task<NuGetVersion> FindLatestVersionAsync(
        string packageId,
        bool includeNightly = false,
        bool includeReleaseCandidates = false,
        bool useOnlyPublicNuGet = false);
    
    /// <summary>
    /// Returns a bare Task and requires a version, whereas IsPackageExistAsync returns a bool and
    /// lets version default to null.
    /// </summary>
    Task CheckPackageExistsAsync(
        string packageId,
        string version);
    
    Task<bool> IsPackageExistAsync(
        string packageId,
        string version = null);
}
