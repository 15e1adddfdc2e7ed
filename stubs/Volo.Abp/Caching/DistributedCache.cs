// Stands in for the framework's namespace Volo.Abp.Caching: IDistributedCache<TCacheItem> over the
// in-memory Microsoft.Extensions.Caching distributed cache, items stored as JSON.
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem>
    where TCacheItem : class
{
    Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null);

    Task RemoveAsync(string key);
}

public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem>, ISingletonDependency
    where TCacheItem : class
{
    private readonly IDistributedCache _cache;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public DistributedCache(IDistributedCache cache)
    {
        _cache = cache;
    }

    public async Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null)
    {
        var item = await GetAsync(key);
        if (item != null)
        {
            return item;
        }

        using (await _lock.LockAsync())
        {
            item = await GetAsync(key);
            if (item == null)
            {
                item = await factory();
                // Without an options factory, this stub stores the entry with no expiry, unlike
                // ABP, which falls back to its configured global cache entry options.
                await _cache.SetStringAsync(Normalize(key), JsonConvert.SerializeObject(item), optionsFactory?.Invoke() ?? new DistributedCacheEntryOptions());
            }
        }

        return item;
    }

    public Task RemoveAsync(string key)
    {
        return _cache.RemoveAsync(Normalize(key));
    }

    private async Task<TCacheItem> GetAsync(string key)
    {
        var json = await _cache.GetStringAsync(Normalize(key));
        return json == null ? null : JsonConvert.DeserializeObject<TCacheItem>(json);
    }

    /// <summary>
    /// Keys are prefixed with the item type's full name, unlike ABP, which builds keys through its
    /// key normalizer from the cache name and an optional prefix.
    /// </summary>
    private static string Normalize(string key) => typeof(TCacheItem).FullName + ":" + key;
}
