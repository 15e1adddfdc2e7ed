/*
 * Resolves module names to the sources that publish them, caching each source's parsed module
 * dictionary in memory for the life of this singleton. Source paths come from
 * IRemoteModuleSourceFileManager. A path starting with "http" is downloaded; any other path is
 * read from disk, falling back to the virtual file system. FindAsync loads only sources not yet
 * cached and returns the first source, in store-file order, that contains the name. GetListAsync
 * rereads every source and drops cached ones no longer listed. Failed or unparsable reads leave
 * earlier cached data in place, except when the source cannot be found at all.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Services;
using Volo.Abp.VirtualFileSystem;
using Microsoft.Extensions.FileProviders;

namespace Volo.Abp.Studio.Modules.Remote;

public class RemoteModuleStore : StudioDomainServiceBase, IRemoteModuleStore, ISingletonDependency
{
    private readonly IVirtualFileProvider _virtualFileProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IRemoteModuleSourceFileManager _remoteModuleSourceFileManager;

    /// <summary>
    /// Keyed by the source string exactly as listed in the store file. An entry exists only after a
    /// read that produced a module dictionary.
    /// </summary>
    private readonly Dictionary<string, RemoteModuleInfoDictionary> _moduleSourceDictionary =
        new Dictionary<string, RemoteModuleInfoDictionary>();

    public RemoteModuleStore(
        IHttpClientFactory httpClientFactory,
        IRemoteModuleSourceFileManager remoteModuleSourceFileManager,
        IVirtualFileProvider virtualFileProvider)
    {
        _virtualFileProvider = virtualFileProvider;
        _httpClientFactory = httpClientFactory;
        _remoteModuleSourceFileManager = remoteModuleSourceFileManager;
    }
    
    public async Task<bool> ExistsAsync(string name)
    {
        return await FindAsync(name) != null;
    }

    public async Task<RemoteModule> GetAsync(string name)
    {
        var remoteModule = await FindAsync(name);
        if (remoteModule == null)
        {
            throw new AbpStudioException("AbpStudio:RemoteModuleNotFound", logLevel: LogLevel.Information)
                .WithData("ModuleName", name);
        }

        return remoteModule;
    }

    public async Task<RemoteModule> FindAsync(string name)
    {
        var sources = await _remoteModuleSourceFileManager.GetAllAsync();
        
        foreach (var source in sources)
        {
            // A source that failed to load is never cached, so it is retried on every lookup.
            if(!_moduleSourceDictionary.ContainsKey(source))
            {
                await RefreshSourceAsync(source);
            }

            if (_moduleSourceDictionary.TryGetValue(source, out var moduleSource) && moduleSource != null && moduleSource.ContainsKey(name))
            {
                var remoteModuleInfo = moduleSource[name];
                
                // Example: if sources A and B both define "X" and A is listed first, the result
                // has Source = A.
                return new RemoteModule
                {
                    DependentModules = remoteModuleInfo.DependentModules,
                    Name = name,
                    Source = source
                };
            }
        }

        return null;
    }

    public async Task<List<RemoteModule>> GetListAsync()
    {
        // Rereads every source, including network ones, on each call.
        await RefreshSourceAsync();

        return MapToRemoteModule().ToList();
    }

    private IEnumerable<RemoteModule> MapToRemoteModule()
    {
        foreach (var item in _moduleSourceDictionary)
        {
            foreach (var module in item.Value)
            {
                yield return new RemoteModule
                {
                    Name = module.Key,
                    Source = item.Key,
                    DependentModules = module.Value.DependentModules
                };  
            }   
        }
    }
    
    private async Task RefreshSourceAsync()
    {
        var sources = await _remoteModuleSourceFileManager.GetAllAsync();

        // ToList copies the stale keys first, because the dictionary is modified inside the loop.
        foreach (var removedSource in _moduleSourceDictionary.Keys.Except(sources).ToList())
        {
            _moduleSourceDictionary.Remove(removedSource);
        }

        foreach (var source in sources)
        {
            await RefreshSourceAsync(source);
        }
    }

    private async Task RefreshSourceAsync(string source)
    {
        RemoteModuleInfoDictionary moduleSource;
        
        if (source.StartsWith("http"))
        {
            moduleSource = await ReadSourceFromUrlAsync(source);
        }
        else
        {
            moduleSource = await ReadSourceFromLocalFileAsync(source);
        }

        // A null read keeps the previous cached entry. The not-found paths evict entries
        // themselves before returning null.
        if (moduleSource == null)
        {
            return;
        }
        
        _moduleSourceDictionary[source] = moduleSource;
    }

    private async Task<RemoteModuleInfoDictionary> ReadSourceFromUrlAsync(string url)
    {
        using var client = _httpClientFactory.CreateClient();
        var httpResponseMessage = await client.GetAsync(url);
        if (!httpResponseMessage.IsSuccessStatusCode)
        {
            // A non-success status evicts the cached entry, so its modules disappear from later
            // lookups.
            _moduleSourceDictionary.Remove(url);
            return null;
        }

        try
        {
            var jsonData =
                JsonConvert.DeserializeObject<RemoteModuleSourceInfo>(await httpResponseMessage.Content
                    .ReadAsStringAsync());
            
            // JSON without a Modules value yields null, which is handled the same as a failed
            // read.
            return jsonData?.Modules;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<RemoteModuleInfoDictionary> ReadSourceFromLocalFileAsync(string filepath)
    {
        // Paths not found on disk are looked up in the virtual file system instead.
        if (!FileSystem.File.Exists(filepath))
        {
            return await ReadFromVirtualFileAsync(filepath);
        }
        
        try
        {
            var fileContent = await FileSystem.File.ReadAllTextAsync(filepath);
                
            var jsonData =
                JsonConvert.DeserializeObject<RemoteModuleSourceInfo>(fileContent);
                
            return jsonData?.Modules;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<RemoteModuleInfoDictionary> ReadFromVirtualFileAsync(string filepath)
    {
        var fileInfo = _virtualFileProvider.GetFileInfo(filepath);
        if (!fileInfo.Exists)
        {
            // The path is missing from both disk and the virtual files, so any cached entry for it
            // is evicted.
            _moduleSourceDictionary.Remove(filepath);
            return null;
        }

        try
        {
            var fileContent = await fileInfo.ReadAsStringAsync();

            var jsonData =
                JsonConvert.DeserializeObject<RemoteModuleSourceInfo>(fileContent);

            return jsonData?.Modules;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
