/*
 * Finds, checks and downloads NuGet packages across a set of package sources. Every query starts
 * from GetSourcesAsync, which returns either the public feed alone or the enabled remote sources
 * from the user's NuGet settings. Those settings sources are cached statically after being probed,
 * and a developer-key feed and a nightly feed can be added to them. Version lookups merge the
 * results of each source into one sorted set, and the latest-version and download methods build on
 * that set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Packaging.Signing;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Licensing;
using ILogger = NuGet.Common.ILogger;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Volo.Abp.Studio.Nuget;

public class NugetPackageManager : INugetPackageManager, ITransientDependency
{
    protected virtual ICmdHelper CmdHelper { get; }
    protected virtual ILogger<NugetPackageManager> Logger { get; }
    /// <summary>
    /// Every NuGet library call here gets this logger, so their own log output is discarded; only
    /// Logger writes messages.
    /// </summary>
    protected virtual ILogger NugetLogger => NullLogger.Instance;

    /// <summary>
    /// One cache context per instance, shared by every version lookup and download made through it.
    /// </summary>
    protected virtual SourceCacheContext SourceCacheContext { get; } = new SourceCacheContext();
    /// <summary>
    /// Static, so the probed sources are shared by all instances for the process lifetime; only the
    /// keys are read.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> GlobalSources = new ConcurrentDictionary<string, bool>();
    
    private static readonly HashSet<string> PublicNuGetSources = new HashSet<string> { "https://api.nuget.org/v3/index.json" };  

    public NugetPackageManager(
        ICmdHelper cmdHelper,
        ILogger<NugetPackageManager> logger)
    {
        CmdHelper = cmdHelper;
        Logger = logger;
    }

    /// <summary>
    /// With useOnlyPublicNuGet a copy of the public feed set is returned and the settings sources,
    /// developer-key feed and nightly feed are all skipped.
    /// </summary>
    protected virtual async Task<HashSet<string>> GetSourcesAsync(bool includeNightly = false, bool useOnlyPublicNuGet = false)
    {
        if (useOnlyPublicNuGet)
        {
            return PublicNuGetSources.ToHashSet();
        }
        
        // The returned set is a fresh copy, so the additions below never reach the static cache.
        var sources = await GetGlobalSourcesAsync();

        if (StudioModelHandler.DeveloperApiKey != null && !StudioModelHandler.DeveloperApiKey.ApiKey.IsNullOrWhiteSpace())
        {
            // Only added when a developer API key with non-blank text is set; the feed URL is
            // built from that key.
            sources.Add(CliUrls.GetNuGetServiceIndexUrl(StudioModelHandler.DeveloperApiKey.ApiKey));
        }
        
        if (includeNightly)
        {
            sources.Add("https://www.myget.org/F/abp-nightly/api/v3/index.json");
        }

        return sources;
    }

    protected virtual async Task<HashSet<string>> GetGlobalSourcesAsync()
    {
        // A non-empty cache is reused as is; if every probe failed last time, the cache is still
        // empty and the probes run again.
        if (GlobalSources.Count > 0)
        {
            return GlobalSources.Select(x => x.Key).ToHashSet();
        }

        await Parallel.ForEachAsync(
            SettingsUtility.GetEnabledSources(Settings.LoadDefaultSettings(null))
                .Where(x => !x.IsLocal && x.IsEnabled)
                .Select(x => x.Source)
                .ToHashSet(), async (source, token) =>
            {
                try
                {
                    using var cts = new CancellationTokenSource();
                    // Each probe gives up after 8 seconds, so one unreachable feed can't stall the
                    // whole lookup.
                    cts.CancelAfter(TimeSpan.FromSeconds(8));
    
                    var resource = await global::NuGet.Protocol.Core.Types.Repository.Factory
                        .GetCoreV3(source)
                        .GetResourceAsync<ServiceIndexResourceV3>(cts.Token);

                    if (resource != null)
                    {
                        // A source is cached only when its V3 service index resource resolves.
                        GlobalSources.TryAdd(source, false);
                    }
                    
                }
                catch (Exception)
                {
                    // A failed or timed-out probe is logged and the source is left out instead of
                    // failing the call.
                    Logger.LogWarning("Failed to get global nuget source: {Source}", source);
                }
            });

        return GlobalSources.Select(x => x.Key).ToHashSet();
    }

    public virtual async Task<bool> IsPackageExistAsync(
        string packageId,
        string? version = null)
    {
        // Existence checks always search the nightly feed as well.
        var versions = await FindVersionsAsync(packageId, includeNightly: true);
        
        if (versions.Count == 0)
        {
            return false;
        }
        
        // The version string is parsed and compared as a NuGetVersion, so 1.0 matches a listed
        // 1.0.0.
        return version == null ? 
            versions.Any() : 
            versions.Contains(new NuGetVersion(version));
    }
    
    public async Task CheckPackageExistsAsync(string packageId, string version)
    {
        if (await IsPackageExistAsync(packageId, version) == false) 
        {
            throw new AbpStudioException("AbpStudio:NugetPackageNotFound", logLevel: LogLevel.Information)
                .WithData("PackageId", packageId)
                .WithData("Version", version);
        }
    }

    public virtual async Task<NuGetVersion?> FindLatestVersionAsync(
        string packageId, 
        bool includeNightly = false, 
        bool includeReleaseCandidates = false,
        bool useOnlyPublicNuGet = false)
    {
        // The set is sorted ascending, so the last version left after the filters is the highest.
        // Example: 8.0.0, 8.1.0-rc.1 and 8.1.0 with no flags leaves 8.0.0 and 8.1.0 and returns
        // 8.1.0; null when nothing is left.
        return (await FindVersionsAsync(packageId, includeNightly, useOnlyPublicNuGet))
            .WhereIf(!includeNightly, v => !v.OriginalVersion.Contains("-preview"))
            .WhereIf(!includeReleaseCandidates, v => !v.OriginalVersion.Contains("rc"))
            .LastOrDefault();
    }

    public virtual async Task<NuGetVersion> GetLatestVersionAsync(
        string packageId, 
        bool includeNightly = false, 
        bool includeReleaseCandidates = false,
        bool useOnlyPublicNuGet = false)
    {
        var version = await FindLatestVersionAsync(packageId, includeNightly, includeReleaseCandidates, useOnlyPublicNuGet);
        // Same lookup as FindLatestVersionAsync, but a missing result becomes an exception instead
        // of null.
        if (version == null)
        {
            throw new AbpStudioException("AbpStudio:PackageNotFound", logLevel: LogLevel.Information)
                .WithData("Package", packageId);
        }

        return version;
    }

    public virtual async Task<SortedSet<NuGetVersion>> FindVersionsAsync(
        string packageId, 
        bool includeNightly = false, 
        bool useOnlyPublicNuGet = false)
    {
        // A SortedSet merges versions listed by several sources into one entry and keeps them in
        // ascending order.
        var versions = new SortedSet<NuGetVersion>();

        foreach (var source in await GetSourcesAsync(includeNightly, useOnlyPublicNuGet))
        {
            var resource = await Repository.Factory.GetCoreV3(source).GetResourceAsync<FindPackageByIdResource>();
            versions.AddRange(
                await resource.GetAllVersionsAsync(packageId, SourceCacheContext, NugetLogger, CancellationToken.None)
            );
        }

        return versions;
    }

    public virtual async Task<SortedSet<NuGetVersion>> GetVersionsAsync(string packageId, bool includeNightly = false)
    {
        // Unlike FindVersionsAsync, an empty result throws instead of returning an empty set.
        var versions = await FindVersionsAsync(packageId, includeNightly);

        if (versions.Count == 0)
        {
            throw new AbpStudioException("AbpStudio:PackageNotFound", logLevel: LogLevel.Information)
                .WithData("Package", packageId);
        }

        return versions;
    }

    public virtual async Task DownloadAsync(string packageId, string? version = null, bool useOnlyPublicNuGet = false)
    {
        // Without a version, the latest stable one is resolved on the sources useOnlyPublicNuGet
        // selects, without nightly feeds. The download below still searches nightly feeds.
        var nugetVersion = version == null ? await GetLatestVersionAsync(packageId, useOnlyPublicNuGet: useOnlyPublicNuGet) : new NuGetVersion(version);
        
        // Receives the nupkg bytes; its length after the loop tells whether any source had the
        // package.
        var package = new MemoryStream();
        
        try
        {
            // Nightly feeds are always searched here, and the loop stops at the first source that
            // holds the exact version.
            foreach (var source in await GetSourcesAsync(true, useOnlyPublicNuGet))
            {
                var repository = await Repository.Factory.GetCoreV3(source).GetResourceAsync<FindPackageByIdResource>();
                // On success the stream is rewound before extraction, since the copy leaves its
                // position at the end.
                if (await repository.CopyNupkgToStreamAsync(packageId, nugetVersion, package, SourceCacheContext, NugetLogger, CancellationToken.None))
                {
                    package.Seek(0, SeekOrigin.Begin);

                    var settings = Settings.LoadDefaultSettings(null);
                    var globalPath = SettingsUtility.GetGlobalPackagesFolder(settings);
                    
                    await GlobalPackagesFolderUtility.AddPackageAsync(
                        source,
                        new PackageIdentity(packageId, nugetVersion),
                        package,
                        globalPath,
                        Guid.Empty,
                        ClientPolicyContext.GetClientPolicy(settings, NugetLogger),
                        NugetLogger,
                        CancellationToken.None);
                    
                    Logger.LogInformation("{PackageId} (v: {Version}) package downloaded from {Source} and saved to ({Destination})", packageId, nugetVersion.OriginalVersion, source, globalPath);
                    break;
                }
            }

            // Length 0 means no source copied the package, which is reported as not found.
            if (package.Length == 0)
            {
                throw new AbpStudioException("AbpStudio:NugetPackageNotFound", logLevel: LogLevel.Information)
                    .WithData("PackageId", packageId)
                    .WithData("Version", nugetVersion.OriginalVersion);
            }     
        }
        finally
        {
            package.Dispose();
        }
    }
}
