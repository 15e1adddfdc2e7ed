/*
 * Caches loaded SolutionInfo objects by path, ignoring case, for the life of the singleton.
 * GetAsync returns cached entries without locking and loads misses through SolutionInfoLoader
 * under a single-slot semaphore. InvalidateAsync removes an entry under the same semaphore, so the
 * next GetAsync loads it again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.Solutions;

public class CachedSolutionStore : ISolutionStore, ISingletonDependency
{
    private readonly SolutionInfoLoader _solutionInfoLoader;
    private readonly IDictionary<string, SolutionInfo> _solutions;
    private readonly SemaphoreSlim _semaphore;

    public CachedSolutionStore(SolutionInfoLoader solutionInfoLoader)
    {
        _solutionInfoLoader = solutionInfoLoader;
        _solutions = new ConcurrentDictionary<string, SolutionInfo>(StringComparer.OrdinalIgnoreCase);
        _semaphore = new SemaphoreSlim(1, 1);
    }

    public async Task<SolutionInfo> GetAsync(string path)
    {
        // Looking for an existing solution
        var existingSolutionInfo = _solutions.GetOrDefault(path);
        if (existingSolutionInfo != null)
        {
            return existingSolutionInfo;
        }

        // Handling multi-threaded scenarios
        await _semaphore.WaitAsync();

        try
        {
            // Checks again after taking the lock because another caller may have loaded this path
            // while this one waited; without the check the solution would be loaded twice.
            existingSolutionInfo = _solutions.GetOrDefault(path);
            if (existingSolutionInfo != null)
            {
                return existingSolutionInfo;
            }

            // If the loader throws, nothing is cached and the finally block still releases the
            // semaphore.
            return _solutions[path] = await _solutionInfoLoader.LoadAsync(path);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task InvalidateAsync(string path)
    {
        await _semaphore.WaitAsync();

        try
        {
            _solutions.Remove(path);
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
