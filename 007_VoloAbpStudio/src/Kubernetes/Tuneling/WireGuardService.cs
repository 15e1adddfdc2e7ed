using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Kubernetes.Tuneling;

/// <summary>
/// The WireGuard tunnel to the wg-easy server that kube-connect installs in the cluster. The client
/// configuration comes from wg-easy's HTTP API (at abp-wg-easy:port, the address the hosts file's
/// record gives that name), and the tunnel is run by the WireGuard client: wg-quick, or wireguard.exe on
/// Windows. The configuration is kept in the temp folder under the tunnel's name.
/// </summary>
public class WireGuardService : ITransientDependency
{
    private readonly ICmdHelper _cmdHelper;
    private readonly HostsFileManager _hostsFileManager;

    public WireGuardService(ICmdHelper cmdHelper, HostsFileManager hostsFileManager)
    {
        _cmdHelper = cmdHelper;
        _hostsFileManager = hostsFileManager;
    }

    public async Task CreateWireGuardClient(string name, string password, int port)
    {
        using var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            BaseAddress = new System.Uri($"http://{await _hostsFileManager.FindIpAsync("abp-wg-easy") ?? "abp-wg-easy"}:{port}/api/")
        };

        var session = await client.PostAsJsonAsync("session", new { password });
        if (session.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new AbpStudioException("AbpStudio:WireGuardPasswordIncorrect");
        }

        session.EnsureSuccessStatusCode();

        var clientId = await FindClientIdAsync(client, name);
        if (clientId == null)
        {
            (await client.PostAsJsonAsync("wireguard/client", new { name })).EnsureSuccessStatusCode();
            clientId = await FindClientIdAsync(client, name)
                       ?? throw new AbpStudioException("AbpStudio:WireGuardClientCouldNotBeCreated").WithData("Name", name);
        }

        var configuration = await client.GetStringAsync($"wireguard/client/{clientId}/configuration");
        var configurationPath = GetConfigurationPath(name);
        await File.WriteAllTextAsync(configurationPath, configuration);

        _cmdHelper.RunCmd(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? $"wireguard /installtunnelservice \"{configurationPath}\""
            : $"wg-quick up \"{configurationPath}\"", out var exitCode);

        if (exitCode != 0)
        {
            throw new AbpStudioException("AbpStudio:WireGuardTunnelCouldNotBeStarted").WithData("Name", name);
        }
    }

    /// <summary>Does nothing when no tunnel of that name was made here.</summary>
    public Task CloseExistingTunnel(string name)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _cmdHelper.RunCmd($"wireguard /uninstalltunnelservice {name}", out _);
        }
        else if (File.Exists(GetConfigurationPath(name)))
        {
            _cmdHelper.RunCmd($"wg-quick down \"{GetConfigurationPath(name)}\"", out _);
        }

        return Task.CompletedTask;
    }

    private static async Task<string?> FindClientIdAsync(HttpClient client, string name)
    {
        var clients = JsonNode.Parse(await client.GetStringAsync("wireguard/client"))?.AsArray();
        return clients?.FirstOrDefault(x => x?["name"]?.GetValue<string>() == name)?["id"]?.GetValue<string>();
    }

    private static string GetConfigurationPath(string name)
    {
        return Path.Combine(Path.GetTempPath(), name + ".conf");
    }
}
