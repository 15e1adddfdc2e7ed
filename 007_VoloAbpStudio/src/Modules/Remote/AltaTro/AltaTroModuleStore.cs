/*
 * Fetches the module list for the developer's organization from a remote endpoint and returns it
 * sorted by display name. The organization name comes from the developer API key held by
 * StudioModelHandler. When no key is set, an empty name is sent. Any failure while requesting or
 * parsing is turned into one AbpStudioException logged at Information level.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Http;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.Modules.Remote.AltaTro;

public class AltaTroModuleStore : ITransientDependency
{
    private readonly CliHttpClientFactory _httpClientFactory;

    public AltaTroModuleStore(
        CliHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<List<ModuleInfoWithAccessDetails>> GetModuleListByOrganizationAsync()
    {
        try
        {
            var client = _httpClientFactory.CreateClient();

            var baseUrl = CliUrls.WwwAltaTroProduction;
            var url = baseUrl + "api/download/modules-by-organization/?OrganizationName=" + (await GetOrganizationNameAsync()) + "&OnlyShownOnModuleList=false";
            
            using (var responseMessage = await client.GetAsync(url))
            {
                var result = JsonConvert.DeserializeObject<List<ModuleInfoWithAccessDetails>>(await responseMessage.Content.ReadAsStringAsync());

                // A body that deserializes to null makes OrderBy throw here. The catch below turns
                // that into the same exception as a network failure.
                return result.OrderBy(x => x.DisplayName).ToList();
            }
        }
        catch (System.Exception)
        {
            throw new AbpStudioException("AbpStudio:CantFetchRemoteModuleList", logLevel: LogLevel.Information);
        }
    }
    
    private async Task<string> GetOrganizationNameAsync()
    {
        return StudioModelHandler.DeveloperApiKey?.OrganizationName ?? string.Empty;
    }
}
