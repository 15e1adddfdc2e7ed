/*
 * Serves package information for a path by passing the path to the injected loader, either with or
 * without analysis. The class is registered as one shared instance, so every consumer goes through
 * the same loader.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages;

public class CachedPackageStore :
    IPackageStore,
    ISingletonDependency
{
    private readonly IPackageInfoLoader _packageInfoLoader;
    private readonly IDictionary<string, PackageInfo> _packages;
    private readonly SemaphoreSlim _semaphore;

    public CachedPackageStore(IPackageInfoLoader packageInfoLoader)
    {
        _packageInfoLoader = packageInfoLoader;
        _packages = new Dictionary<string, PackageInfo>();
        _semaphore = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Every call reaches the loader, and the loader's result is returned unchanged.
    /// </summary>
    public async Task<PackageInfo> GetAsync(string path)
    {
        return await _packageInfoLoader.LoadAsync(path);
    }

    public async Task<PackageInfoWithAnalyze> GetWithAnalyzeAsync(string path)
    {
        return await _packageInfoLoader.LoadWithAnalyzeAsync(path);
    }
}
