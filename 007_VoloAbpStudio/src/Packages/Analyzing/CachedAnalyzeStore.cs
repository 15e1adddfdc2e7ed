/*
 * Caches package analysis models by package path. The analysis file is reloaded on every request,
 * and the earlier instance is returned while its hash is unchanged, so callers keep one object per
 * unchanged analysis.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Analyzing;

public class CachedAnalyzeStore : IAnalyzeStore, ISingletonDependency
{
    private readonly IAnalyzeLoader _analyzeLoader;
    /// <summary>
    /// Keyed by PackageInfo.Path and only touched while _semaphore, a one-slot async lock, is held.
    /// </summary>
    private readonly IDictionary<string, PackageModel> _packageModels = new Dictionary<string, PackageModel>();
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    public CachedAnalyzeStore(IAnalyzeLoader analyzeLoader)
    {
        _analyzeLoader = analyzeLoader;
    }

    public async Task<PackageModel> GetOrNullAsync([NotNull] PackageInfo packageInfo)
    {
        // The file is read before the lock is taken. When the loader returns null, the cache is
        // neither read nor updated.
        if ((await _analyzeLoader.TryLoadOrNullAsync(packageInfo)) is not { } packageModel)
        {
            return null;
        }
        
        await _semaphore.WaitAsync();
        
        try
        {
            // A cached model is kept while its hash equals the one just loaded; otherwise the
            // loaded model replaces it.
            var model = _packageModels.GetOrDefault(packageInfo.Path);

            if (model != null && model.Hash == packageModel.Hash)
            {
                return model;
            }

            return _packageModels[packageInfo.Path] = packageModel;
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
