/*
 * Replaces the CLI's module info provider so that module lookups go through the remote module
 * store. Each call reloads all sources via GetListAsync. Every remote module is mapped to a
 * ModuleInfo whose Name and Namespace both equal the module name; dependency lists are not carried
 * over.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.ProjectBuilding.Building;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modules.Remote;

using ModuleInfo = Volo.Abp.Cli.ProjectBuilding.Building.ModuleInfo;

[Dependency(ReplaceServices = true)]
public class StudioModuleInfoProvider : IModuleInfoProvider, ITransientDependency
{
    public IRemoteModuleStore RemoteModuleStore { get; }

    public StudioModuleInfoProvider(IRemoteModuleStore remoteModuleStore)
    {
        RemoteModuleStore = remoteModuleStore;
    }

    public async Task<ModuleInfo> GetAsync(string name)
    {
        var moduleList = await GetModuleListInternalAsync();

        // When two sources define the same name, the one that comes first in the store's returned
        // list is used.
        var result = moduleList.FirstOrDefault(m => m.Name == name);
        
        if (result == null)
        {
            throw new AbpStudioException("AbpStudio:RemoteModuleNotFound", logLevel: LogLevel.Information)
                .WithData("ModuleName", name);
        }

        return result;
    }

    public async Task<List<ModuleInfo>> GetModuleListAsync()
    {
        return await GetModuleListInternalAsync();
    }

    private async Task<List<ModuleInfo>> GetModuleListInternalAsync()
    {
        var remoteModules = await RemoteModuleStore.GetListAsync();

        return remoteModules
            .Select(rm => new ModuleInfo
            {
                Name = rm.Name,
                Namespace = rm.Name
            })
            .ToList();
    }
}
