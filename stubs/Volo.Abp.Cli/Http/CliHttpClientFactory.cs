// Stands in for the command-line host's HTTP client factory (namespace Volo.Abp.Cli.Http): hands on
// to Microsoft.Extensions.Http's IHttpClientFactory with the named client CliConsts.HttpClientName.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Http;

public class CliHttpClientFactory : ISingletonDependency
{
    private readonly IHttpClientFactory _httpClientFactory;

    public CliHttpClientFactory(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public HttpClient CreateClient()
    {
        return _httpClientFactory.CreateClient(CliConsts.HttpClientName);
    }
}
