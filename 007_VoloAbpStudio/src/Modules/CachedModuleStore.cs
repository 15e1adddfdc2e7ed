/*
 * Caches module information per path, loading it through the module info loader on first request
 * and reusing it until that path is invalidated. One semaphore serializes lookups, loads and
 * removals, so concurrent requests for one path cause a single load.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modules;

namespace Volo.Abp.Studio.Modules;

public class CachedModuleStore : IModuleStore, ITransientDependency
{
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly IDictionary<string, ModuleInfo> _modules;
    private readonly SemaphoreSlim _semaphore;

    public CachedModuleStore(IModuleInfoLoader moduleInfoLoader)
    {
        _moduleInfoLoader = moduleInfoLoader;
        _semaphore = new SemaphoreSlim(1, 1);
        // Paths are compared case-insensitively, so paths differing only in letter case share one
        // entry.
        _modules = new Dictionary<string, ModuleInfo>(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<ModuleInfo> GetAsync(string path)
    {
        await _semaphore.WaitAsync();
        try
        {
            var module = _modules.GetOrDefault(path);
            if (module != null)
            {
                return module;
            }

            // A null load result is stored but treated as a miss next time. A throwing load stores
            // nothing, and the finally block still releases the semaphore.
            return _modules[path] = await _moduleInfoLoader.LoadAsync(path);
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
            _modules.Remove(path);
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
