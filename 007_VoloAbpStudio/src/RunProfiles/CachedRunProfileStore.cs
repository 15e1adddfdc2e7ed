/*
 * Serves run profiles by path. GetAsync hands each call straight to the loader and reads nothing
 * from the local dictionary. InvalidateAsync removes a path's entry from that dictionary while
 * holding a semaphore that admits one caller at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.RunProfiles;

namespace Volo.Abp.Studio.RunProfiles;

public class CachedRunProfileStore : IRunProfileStore, ISingletonDependency
{
    private readonly RunProfileInfoLoader _runProfileInfoLoader;
    private readonly SemaphoreSlim _semaphore;
    private readonly IDictionary<string, RunProfileInfo> _runProfiles;

    public CachedRunProfileStore(RunProfileInfoLoader runProfileInfoLoader)
    {
        _runProfileInfoLoader = runProfileInfoLoader;
        // One slot, so at most one caller at a time runs code between WaitAsync and Release.
        _semaphore = new SemaphoreSlim(1, 1);
        // Path keys ignore case, so "A/p.abprun.json" and "a/P.abprun.json" name one entry.
        _runProfiles = new Dictionary<string, RunProfileInfo>(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<RunProfileInfo> GetAsync(string path)
    {
        return await _runProfileInfoLoader.LoadAsync(path);
    }
    
    public async Task InvalidateAsync(string path)
    {
        await _semaphore.WaitAsync();
        try
        {
            _runProfiles.Remove(path);
        }
        finally
        {
            // Release in finally, so an exception from Remove cannot leave the semaphore held for
            // good.
            _semaphore.Release();
        }
    }
}
