/*
 * Tests the Kubernetes connect, intercept and hosts-file features of the studio CLI against an
 * in-process Kubernetes API, a wg-easy server and tool scripts that log their calls and keep state
 * in files. InitializeAsync starts the API, writes a kubeconfig pointing at it and redirects
 * KUBECONFIG, the hosts file, the tool log and state, and PATH through environment variables;
 * DisposeAsync clears them and restores PATH. Because these variables are process-wide, the
 * collection attribute keeps these tests from running alongside the others that share
 * StudioCliFixture. Tests drive the tunnel service through CLI commands or services from the
 * fixture's container, then assert on cluster objects, the hosts file and ToolsLog.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Stubs.Kubernetes;
using Stubs.WgEasy;
using Volo.Abp;
using Volo.Abp.Studio;
using Volo.Abp.Studio.Kubernetes.Profiles;
using Volo.Abp.Studio.Kubernetes.Tuneling;
using Volo.Abp.Studio.Kubernetes.Tuneling.Stock;
using Volo.Abp.Studio.Secrets;
using Xunit;

namespace StudioCli.Tests;

/// <summary>
/// kube-connect, kube-intercept and configure-hosts-file. The tunnel service runs against the cluster API
/// stand-in, the wg-easy stand-in and the tool stand-ins (stubs/tools/bin first on PATH, then the pwsh that
/// .ci/run installs into .tools), with a temp hosts file.
/// </summary>
[Collection(StudioCliCollection.Name)]
public class KubernetesTests : IAsyncLifetime
{
    private readonly StudioCliFixture _cli;
    private readonly string _dir;
    /// <summary>
    /// Captured at construction so DisposeAsync can restore it after InitializeAsync prepends the
    /// tool folders.
    /// </summary>
    private readonly string _path = Environment.GetEnvironmentVariable("PATH")!;
    /// <summary>
    /// Set in InitializeAsync; null! covers only the time before it.
    /// </summary>
    private KubernetesApiStandIn _api = null!;

    public KubernetesTests(StudioCliFixture cli)
    {
        _cli = cli;
        // Per-test folder, since xUnit builds one instance per test; it holds kubeconfig, hosts,
        // tools.log, tool state and the solution files, and DisposeAsync deletes it.
        _dir = Directory.CreateTempSubdirectory("k8s-").FullName;
    }

    private string Hosts => Path.Combine(_dir, "hosts");

    /// <summary>
    /// Empty when no tool ran, which lets tests assert that nothing ran by comparing with "".
    /// </summary>
    private string ToolsLog => File.Exists(Path.Combine(_dir, "tools.log")) ? File.ReadAllText(Path.Combine(_dir, "tools.log")) : "";

    /// <summary>
    /// Resolves from the root provider of the CLI application the fixture holds, so one test's
    /// calls share the same instances.
    /// </summary>
    private T Get<T>() where T : notnull => _cli.Application.ServiceProvider.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        _api = await KubernetesApiStandIn.StartAsync();
        _api.Add("ingressclasses", Json("""{"metadata": {"name": "nginx"}}"""));
        // Inside this interpolated raw string {"{"} and {"}"} write literal braces of the YAML
        // flow maps; the result has one context c whose cluster server is the API's URL and whose
        // user has a token.
        File.WriteAllText(Path.Combine(_dir, "kubeconfig"), $"""
            current-context: c
            clusters: [{"{"}name: c, cluster: {"{"}server: "{_api.Url}"{"}"}{"}"}]
            contexts: [{"{"}name: c, context: {"{"}cluster: c, user: u{"}"}{"}"}]
            users: [{"{"}name: u, user: {"{"}token: t{"}"}{"}"}]
            """);
        // The single localhost line is the baseline tests compare with once every tagged block is
        // gone.
        File.WriteAllText(Hosts, "127.0.0.1 localhost\n");
        Environment.SetEnvironmentVariable("KUBECONFIG", Path.Combine(_dir, "kubeconfig"));
        Environment.SetEnvironmentVariable("ABP_STUDIO_HOSTS_FILE", Hosts);
        Environment.SetEnvironmentVariable("STUB_TOOLS_LOG", Path.Combine(_dir, "tools.log"));
        Environment.SetEnvironmentVariable("STUB_TOOLS_STATE", Path.Combine(_dir, "state"));
        // Tool scripts come first, then .tools, then the original PATH, joined with ':'.
        Environment.SetEnvironmentVariable("PATH", string.Join(':', RepoPath("stubs", "tools", "bin"), RepoPath(".tools"), _path));
    }

    public async Task DisposeAsync()
    {
        foreach (var name in new[] { "KUBECONFIG", "ABP_STUDIO_HOSTS_FILE", "STUB_TOOLS_LOG", "STUB_TOOLS_STATE" })
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        Environment.SetEnvironmentVariable("PATH", _path);
        await _api.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's compile-time path; two levels above its folder is
    /// the repository root, so RepoPath("stubs", "tools", "bin") gives
    /// &lt;root&gt;/stubs/tools/bin, and Path.Combine skips the empty b and c.
    /// </summary>
    private static string RepoPath(string a, string b = "", string c = "", [CallerFilePath] string testFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, "..", "..", a, b, c));

    /// <summary>
    /// The cast throws if the text is not a JSON object.
    /// </summary>
    private static JsonObject Json(string json) => (JsonObject)JsonNode.Parse(json)!;

    /// <summary>
    /// Builds a ClusterIP service whose selector app equals its name; extra is appended raw before
    /// the closing brace of the top-level object, so it must start with a comma, as the
    /// load-balancer status does.
    /// </summary>
    private void AddService(string ns, string name, string clusterIp, int port = 80, string extra = "") =>
        _api.AddService(Json($$"""
            {"metadata": {"name": "{{name}}", "namespace": "{{ns}}"},
             "spec": {"type": "ClusterIP", "clusterIP": "{{clusterIp}}", "selector": {"app": "{{name}}"}, "ports": [{"port": {{port}}}]}{{extra}}}
            """));

    /// <summary>What the wg-easy chart brings up in the cluster: its two services, with a load balancer address.</summary>
    private void AddWgEasyServices(string ns, int port, int vpnPort)
    {
        // This ingress IP is what the wireguard block of the hosts file maps both service names
        // to.
        const string loadBalancer = """, "status": {"loadBalancer": {"ingress": [{"ip": "127.0.0.1"}]}}""";
        AddService(ns, "abp-wg-easy", "10.0.0.20", port, loadBalancer);
        AddService(ns, "abp-wg-easy-vpn", "10.0.0.21", vpnPort, loadBalancer);
    }

    /// <summary>A solution and its profile file "Default" (context c, namespace dev, suffix u1), loaded as the command loads it.</summary>
    private async Task<(string Solution, KubernetesProfileInfo Profile)> ProfileAsync(string ns = "dev")
    {
        // The profile's namespace with the u1 suffix, e.g. dev becomes dev-u1, is the namespace a
        // connection works in.
        var solution = Path.Combine(_dir, "Acme.abpsln");
        var profile = Path.Combine(_dir, "Default.abpk8s.json");
        // This solution id keys the profile secrets used in the password test.
        await File.WriteAllTextAsync(solution, """{ "id": "3f0c7a1e-0000-4000-8000-000000000001" }""");
        await File.WriteAllTextAsync(profile, $$"""{ "k8sConfig": { "context": "c", "namespace": "{{ns}}" }, "metadata": { "k8ssuffix": "u1" } }""");
        return (solution, await Get<KubernetesProfileInfoLoader>().LoadAsync("Default", profile));
    }

    [Fact]
    public async Task Kube_connect_and_intercept_refuse_without_the_business_licence()
    {
        // Run as CLI commands, both stop at the licence check, and ToolsLog shows that no tool
        // ran.
        await _cli.RunAsync("kube-connect", "-p", "Default");
        Assert.Contains("KubernetesIntegrationLimitationMessage", await _cli.WaitForOutputAsync("LimitationMessage"));
        await _cli.RunAsync("kube-intercept", "orders", "-ns", "dev");
        Assert.Contains("KubernetesIntegrationLimitationMessage", await _cli.WaitForOutputAsync("LimitationMessage"));
        Assert.Equal("", ToolsLog);
    }

    [Fact]
    public async Task Connect_installs_the_tunnel_and_writes_the_hosts_file_then_disconnect_undoes_it()
    {
        // Services sit in dev-u1, the suffixed namespace the connection uses.
        AddService("dev-u1", "orders", "10.0.0.7");
        AddService("dev-u1", "web", "10.0.0.8");
        _api.Add("ingresses", Json("""{"metadata": {"name": "web", "namespace": "dev-u1"}, "status": {"loadBalancer": {"ingress": [{"ip": "10.1.0.1"}]}}}"""));
        var (solution, profile) = await ProfileAsync();

        // The cluster's part: once helm has installed the wg-easy chart, its pod serves the password and
        // port helm was given, and its services appear.
        var release = Path.Combine(_dir, "state", "helm", "dev-u1", "abp-wg-easy");
        // Runs alongside ConnectAsync: polls every 100 ms for up to 600 tries, about 60 s, until
        // helm's state file for the wg-easy release exists, then starts a wg-easy server with the
        // password and ports passed as set= values and registers its services.
        var cluster = Task.Run(async () =>
        {
            for (var i = 0; !File.Exists(release); i++)
            {
                Assert.True(i < 600, "helm never installed the wg-easy chart");
                await Task.Delay(100);
            }

            // Each line set=key=value becomes key to value; splitting into at most two parts keeps
            // any '=' inside the value.
            var values = File.ReadAllLines(release).Where(l => l.StartsWith("set=")).Select(l => l[4..].Split('=', 2)).ToDictionary(x => x[0], x => x[1]);
            var port = int.Parse(values["service.main.ports.main.port"]);
            var vpnPort = int.Parse(values["service.vpn.ports.vpn.port"]);
            var server = await WgEasyStandIn.StartAsync(values["workload.main.podSpec.containers.main.env.PASSWORD"], port, "abp-wg-easy-vpn", vpnPort);
            AddWgEasyServices("dev-u1", port, vpnPort);
            return server;
        });

        await Get<IKubernetesTunnelService>().ConnectAsync(profile, Guid.NewGuid(), solution, default);
        // Awaited after ConnectAsync so the server it started is disposed at the end of the test.
        await using var wgEasy = await cluster;

        // Connecting switches Namespace to the suffixed one and keeps the original as
        // BaseNamespace.
        Assert.Equal(("dev-u1", "dev"), (profile.Namespace, profile.BaseNamespace));
        Assert.Contains(profile, Get<KubernetesConnectionStock>().Profiles);
        Assert.Equal(["AbpStudioWgC"], wgEasy.ClientNames);
        // The VPN service has been switched from ClusterIP to LoadBalancer.
        Assert.Equal("LoadBalancer", (string?)_api.GetService("dev-u1", "abp-wg-easy-vpn")!["spec"]!["type"]);
        var hosts = await File.ReadAllTextAsync(Hosts);
        Assert.Contains("# Begin: ABP Studio, wireguard\n127.0.0.1 abp-wg-easy\n127.0.0.1 abp-wg-easy-vpn\n# End: ABP Studio, wireguard", hosts);
        Assert.Contains("# Begin: ABP Studio, dev-u1\n10.0.0.7 orders\n# End: ABP Studio, dev-u1", hosts);
        // Ingress addresses go into their own block, tagged with the namespace plus -127.
        Assert.Contains("# Begin: ABP Studio, dev-u1-127\n10.1.0.1 web\n", hosts);
        Assert.Contains("Endpoint = abp-wg-easy-vpn:", File.ReadAllText(Path.Combine(_dir, "state", "wg", "AbpStudioWgC.conf")));
        Assert.Contains("helm upgrade --install abp-studio-proxy ./abp-studio-proxy -n dev-u1 --create-namespace --kube-context c", ToolsLog);
        Assert.Contains("docker run --restart=always --network host -d -v " + Path.Combine(_cli.TempFolder, "abp-studio-proxy", "dev-u1", "frpc", "frpc.ini"), ToolsLog);

        await Get<IKubernetesTunnelService>().DisconnectAsync(profile, Guid.NewGuid());

        Assert.Equal("dev", profile.Namespace);
        Assert.Empty(Get<KubernetesConnectionStock>().Profiles);
        // The frpc container is removed before wireguard is brought down.
        Assert.Contains("docker container rm dev-u1-frpc\nwg-quick down ", ToolsLog);
        hosts = await File.ReadAllTextAsync(Hosts);
        Assert.DoesNotContain("wireguard", hosts);
        Assert.DoesNotContain("orders", hosts);
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "state", "wg")));
    }

    [Fact]
    public async Task Intercept_routes_the_service_to_the_local_project_then_removal_restores_it()
    {
        AddService("dev", "orders", "10.0.1.7");
        // Intercept service on port 7000, which the hosts file later maps by its cluster IP.
        AddService("dev", "orders--abp-studio-intrcptn", "10.0.1.9", 7000);
        _api.Add("pods", Json("""{"metadata": {"name": "orders-1", "namespace": "dev", "labels": {"app": "orders"}}, "spec": {"containers": [{"name": "orders"}]}}"""));
        // Only orders-2 carries env A=1 and B=x=y, the exact content the env file must get, '='
        // inside a value included.
        _api.Add("pods", Json("""{"metadata": {"name": "orders-2", "namespace": "dev"}, "spec": {"containers": [{"name": "orders", "env": [{"name": "A", "value": "1"}, {"name": "B", "value": "x=y"}]}]}}"""));
        var project = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "Orders", "Properties")).Parent!.FullName, "Orders.csproj");
        // Written with a trailing comma; the port 44301 from applicationUrl still reaches
        // frpc.ini.
        await File.WriteAllTextAsync(Path.Combine(_dir, "Orders", "Properties", "launchSettings.json"), "{\n  \"applicationUrl\": \"https://localhost:44301\",\n}");
        var envFile = Path.Combine(_dir, "Orders", ".abpstudio", "abpstudio.env");
        var tunnel = Get<IKubernetesTunnelService>();

        await tunnel.InterceptServiceAsync("c", "dev", "orders", project, null, Guid.NewGuid());

        // orders now selects the intercept pods, and the original pod orders-1 is deleted.
        Assert.Equal("""{"app":"orders--abp-studio-intrcptn"}""", _api.GetService("dev", "orders")!["spec"]!["selector"]!.ToJsonString());
        Assert.Null(_api.Get("pods", "dev", "orders-1"));
        Assert.Equal("A=1\nB=x=y", await File.ReadAllTextAsync(envFile));
        Assert.Contains("# Begin: ABP Studio, orders--abp-studio-intrcptn\n10.0.1.9 orders--abp-studio-intrcptn\n", await File.ReadAllTextAsync(Hosts));
        Assert.Contains("local_port = 44301", File.ReadAllText(Path.Combine(_cli.TempFolder, "abp-studio-interception", "orders", "frpc", "frpc.ini")));
        Assert.Contains("helm upgrade --install abp-studio-interception-orders ./abp-studio-interception-orders -n dev --kube-context c\ndocker run", ToolsLog);
        Assert.Single(Get<KubernetesInterceptionStock>().Intercepts, x => x.ServiceName == "orders");

        await tunnel.RemoveServiceInterceptionAsync("c", "dev", "orders", project, Guid.NewGuid());

        // Removal restores the original selector, deletes the env file and the hosts block, and
        // uninstalls the chart after removing the frpc container.
        Assert.Equal("""{"app":"orders"}""", _api.GetService("dev", "orders")!["spec"]!["selector"]!.ToJsonString());
        Assert.False(File.Exists(envFile));
        Assert.Equal("127.0.0.1 localhost\n", await File.ReadAllTextAsync(Hosts));
        Assert.EndsWith("docker container rm dev-orders-frpc\nhelm uninstall abp-studio-interception-orders -n dev --kube-context c\n", ToolsLog);
        Assert.Empty(Get<KubernetesInterceptionStock>().Intercepts);
    }

    [Fact]
    public async Task Configure_hosts_file_replaces_and_removes_records_only_inside_their_own_tag()
    {
        await _cli.RunAsync("configure-hosts-file", "-ns", "crm", "-r", "10.0.0.7 crm-web");
        // crm-127 is a tag of its own even though it starts with crm.
        await _cli.RunAsync("configure-hosts-file", "-ns", "crm-127", "-r", "127.0.0.1 crm-gw");
        await _cli.RunAsync("configure-hosts-file", "-ns", "crm", "-r", "10.0.0.9 crm-web");
        // A repeated tag replaces its block; "crm" leaves "crm-127" and the lines outside any tag alone.
        Assert.Equal("127.0.0.1 localhost\n\n# Begin: ABP Studio, crm-127\n127.0.0.1 crm-gw\n# End: ABP Studio, crm-127\n" +
                     "# Begin: ABP Studio, crm\n10.0.0.9 crm-web\n# End: ABP Studio, crm", await File.ReadAllTextAsync(Hosts));

        // Removes only the crm block, leaving crm-127 and the untagged lines.
        await _cli.RunAsync("configure-hosts-file", "-ns", "crm", "--remove");
        Assert.Equal("127.0.0.1 localhost\n\n# Begin: ABP Studio, crm-127\n127.0.0.1 crm-gw\n# End: ABP Studio, crm-127", await File.ReadAllTextAsync(Hosts));

        await _cli.RunAsync("configure-hosts-file", "--remove-all");
        Assert.Equal("127.0.0.1 localhost\n", await File.ReadAllTextAsync(Hosts));
        // Without records and without --remove, the command is refused.
        await _cli.RunAsync("configure-hosts-file", "-ns", "crm");
        Assert.Contains("--records parameter can't be empty!", _cli.Output);
    }

    [Fact]
    public async Task Invalid_namespace_or_service_names_are_refused_before_anything_runs()
    {
        // Dev_1 plus suffix u1 gives Dev_1-u1, which breaks Kubernetes naming rules (lowercase
        // letters, digits and '-'), so ConnectAsync throws before changing anything and Namespace
        // stays Dev_1.
        var (solution, profile) = await ProfileAsync("Dev_1");
        var tunnel = Get<IKubernetesTunnelService>();

        var error = await Assert.ThrowsAsync<UserFriendlyException>(() => tunnel.ConnectAsync(profile, Guid.NewGuid(), solution, default));
        Assert.Equal("'Dev_1-u1' is not a valid Kubernetes name for Namespace.", error.Message);
        Assert.Equal("Dev_1", profile.Namespace);

        // Upper-case letters are refused in a service name.
        error = await Assert.ThrowsAsync<UserFriendlyException>(() => tunnel.InterceptServiceAsync("c", "dev", "Orders", "/a/A.csproj", null, Guid.NewGuid()));
        Assert.Equal("'Orders' is not a valid Kubernetes name for serviceName.", error.Message);
        // 64 characters exceeds the 63-character limit on a Kubernetes name.
        error = await Assert.ThrowsAsync<UserFriendlyException>(() => tunnel.InterceptServiceAsync("c", new string('a', 64), "orders", "/a/A.csproj", null, Guid.NewGuid()));
        Assert.Contains("is not a valid Kubernetes name for serviceNamespace", error.Message);
        Assert.Equal("", ToolsLog);
    }

    [Fact]
    public async Task A_refused_wireguard_password_fails_at_once_and_rolls_the_connection_back()
    {
        // The chart is already installed with another password than the one stored for the profile.
        await using var wgEasy = await WgEasyStandIn.StartAsync("server-password");
        AddWgEasyServices("dev-u1", wgEasy.Url.Port, 51820);
        var (solution, profile) = await ProfileAsync();
        // Secrets are keyed by the solution id from ProfileAsync and the profile name; the stored
        // password differs from the server's.
        var secrets = await Get<ISecretsInfoLoader>().LoadKubernetesProfileSecretsAsync("3f0c7a1e-0000-4000-8000-000000000001", "Default");
        secrets[AbpStudioConsts.WireGuardPasswordSecretKey] = "stored-password";
        await Get<ISecretsFileManager>().SaveKubernetesProfileSecretsAsync("3f0c7a1e-0000-4000-8000-000000000001", "Default", secrets);

        var error = await Assert.ThrowsAsync<AbpStudioException>(() => Get<IKubernetesTunnelService>().ConnectAsync(profile, Guid.NewGuid(), solution, default));

        Assert.Equal("AbpStudio:WireGuardPasswordIncorrect", error.Code);
        // The wireguard records were written before the failing step; its rollback removed them.
        Assert.Equal("127.0.0.1 localhost\n", await File.ReadAllTextAsync(Hosts));
        // No wireguard client was created, and neither helm nor wg-quick up ran.
        Assert.Empty(wgEasy.ClientNames);
        Assert.DoesNotContain("helm", ToolsLog);
        Assert.DoesNotContain("wg-quick up", ToolsLog);
        // The rollback also restores the namespace and empties the connection stock.
        Assert.Equal("dev", profile.Namespace);
        Assert.Empty(Get<KubernetesConnectionStock>().Profiles);
    }
}
