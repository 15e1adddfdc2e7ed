/*
 * Makes sure every NuGet extension listed by StudioExtensionLoader is in the local NuGet cache. An
 * extension counts as downloaded only when its lib/net9.0 folder exists under the cache path built
 * from its lower-cased name and its version. Otherwise any leftover version folder is deleted and
 * NugetPackageManager downloads the package. DownloadAsync returns the extensions it downloaded,
 * which is an empty set when all were already cached.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Collections;
using Volo.Abp.Studio.Nuget;
using Volo.Abp.Studio.NuGet;

namespace Volo.Abp.Studio.Extensions;

public class NugetExtensionManager : StudioDomainServiceBase, ISingletonDependency
{
    protected virtual NugetPackageManager NugetPackageManager { get; }
    protected virtual ILogger<NugetExtensionManager> Logger { get; }
    public NugetExtensionManager(NugetPackageManager nugetPackageManager, ILogger<NugetExtensionManager> logger)
    {
        NugetPackageManager = nugetPackageManager;
        Logger = logger;
    }

    public virtual async Task<FrozenSet<StudioExtensionInfo>> DownloadAsync()
    {
        var updatedExtensions = new List<StudioExtensionInfo>();
        var extensions = StudioExtensionLoader.GetExtensions()
            .Where(x => x.Type == StudioExtensionSourceType.NuGet);
        foreach (var extension in extensions)
        {
            if (!IsExtensionDownloaded(extension))
            {
                Logger.LogInformation("{Extension} (v: {Version}) extension trying install from the NuGet", extension.Name, extension.GetPropertyOrException("version"));
                await NugetPackageManager.DownloadAsync(extension.Name, extension.GetPropertyOrException("version"));
                updatedExtensions.Add(extension);
            }
        }
        return updatedExtensions.ToFrozenSet();
    }

    protected virtual bool IsExtensionDownloaded(StudioExtensionInfo extension)
    {
        // This path matches the one StudioExtensionLoader.CalculateNuGetDllsPath builds, and the
        // two must stay in step, or a downloaded extension will not be found when it is loaded.
        var path = FileSystem.Path.Combine(NuGetExtensions.GetLocalCachePath(), extension.Name.ToLowerInvariant(), extension.GetPropertyOrException("version"));
        var expectedDirectory = FileSystem.Path.Combine(path, "lib", "net9.0");

        if (FileSystem.Directory.Exists(expectedDirectory))
        {
            return true;
        }
        if (FileSystem.Directory.Exists(path))
        {
            // A version folder without lib/net9.0 is removed completely, so the download that
            // follows starts from an empty folder.
            FileSystem.Directory.Delete(path, recursive: true); // Delete existing cache
        }

        Logger.LogWarning("{Extension} extension not found in the NuGet cache. Directory: {Directory}", extension.Name, expectedDirectory);
        return false;
    }
}
