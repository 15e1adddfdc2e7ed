using System.Net;
using System.Text.Json.Nodes;
using k8s;
using k8s.Exceptions;
using Stubs.Kubernetes;
using Xunit;

namespace K8s.Tests;

public class KubernetesClientTests : IAsyncLifetime
{
    private KubernetesApiStandIn api = null!;
    private string kubeconfig = null!;

    public async Task InitializeAsync()
    {
        api = await KubernetesApiStandIn.StartAsync();
        api.Token = "t0ken";
        // Two services are in dev and one in other, so listing dev gives only web and abp-wg-easy,
        // in the order added; only abp-wg-easy has a load-balancer ingress.
        api.AddService(Service("dev", "web", "10.0.0.7", """{"app": "web"}"""));
        api.AddService(Service("dev", "abp-wg-easy", "10.0.0.8", """{"app": "wg"}""", """{"ingress": [{"ip": "203.0.113.5"}]}"""));
        api.AddService(Service("other", "db", "10.0.0.9", """{"app": "db"}"""));
        // web-1 carries app=web and db-1 app=db, so deleting by the label app=web removes only
        // web-1.
        api.Add("pods", (JsonObject)JsonNode.Parse("""{"metadata": {"name": "web-1", "namespace": "dev", "labels": {"app": "web"}}}""")!);
        api.Add("pods", (JsonObject)JsonNode.Parse("""{"metadata": {"name": "db-1", "namespace": "dev", "labels": {"app": "db"}}}""")!);
        // The current context points nowhere, so only the context named below reaches the stand-in.
        kubeconfig = Path.GetTempFileName();
        // In a raw string with a single $, a lone brace starts an interpolation, so the YAML
        // flow-style braces are written as {"{"} and {"}"}.
        await File.WriteAllTextAsync(kubeconfig, $"""
            apiVersion: v1
            kind: Config
            current-context: elsewhere
            clusters:
            - name: stand-in
              cluster:
                server: {api.Url}
            - name: nowhere
              cluster:
                server: http://127.0.0.1:1
            contexts:
            - name: stand-in-ctx
              context: {"{"}cluster: stand-in, user: dev-user{"}"}
            - name: elsewhere
              context: {"{"}cluster: nowhere, user: dev-user{"}"}
            users:
            - name: dev-user
              user:
                token: t0ken
                exec: {"{"}command: never-run, env: [{"{"}name: A, value: b{"}"}]{"}"}
            """);
    }

    public async Task DisposeAsync()
    {
        File.Delete(kubeconfig);
        await api.DisposeAsync();
    }

    private static JsonObject Service(string ns, string name, string clusterIp, string selector, string loadBalancer = "{}") =>
        (JsonObject)JsonNode.Parse($$$"""
            {"metadata": {"name": "{{{name}}}", "namespace": "{{{ns}}}", "labels": {"tier": "x"}},
             "spec": {"type": "ClusterIP", "clusterIP": "{{{clusterIp}}}", "selector": {{{selector}}}, "ports": [{"port": 80, "targetPort": 8080}]},
             "status": {"loadBalancer": {{{loadBalancer}}}}}
            """)!;

    /// <summary>
    /// The context is passed explicitly, so the kubeconfig's current context, elsewhere, is never
    /// used.
    /// </summary>
    private Kubernetes Client(string context = "stand-in-ctx") =>
        new(KubernetesClientConfiguration.BuildConfigFromConfigFile(kubeconfig, context));

    [Fact]
    public async Task ListNamespacedService_ReadsTheContextsClusterWithItsToken()
    {
        using var client = Client();

        var services = (await client.CoreV1.ListNamespacedServiceAsync("dev")).Items;

        // db lives in the other namespace and is left out.
        Assert.Equal(["web", "abp-wg-easy"], services.Select(x => x.Metadata.Name));
        Assert.Equal("10.0.0.7", services[0].Spec.ClusterIP);
        Assert.Equal(80, services[0].Spec.Ports[0].Port);
        Assert.Equal("203.0.113.5", services[1].Status.LoadBalancer.Ingress[0].Ip);
    }

    [Fact]
    public async Task ReplaceNamespacedService_StoresTheChange_KeepsUnnamedFields_ThenPodsGoByLabel()
    {
        using var client = Client();
        var service = await client.CoreV1.ReadNamespacedServiceAsync("web", "dev");
        service.Spec.Type = "LoadBalancer";
        service.Spec.Selector = new Dictionary<string, string> { ["app"] = "web-abp-studio-intrcptn" };

        await client.CoreV1.ReplaceNamespacedServiceAsync(service, "web", "dev");
        // The pods still carry app=web, since only the service's selector changed, so this deletes
        // web-1.
        foreach (var pod in (await client.CoreV1.ListNamespacedPodAsync("dev", labelSelector: "app=web")).Items)
        {
            await client.CoreV1.DeleteNamespacedPodAsync(pod.Metadata.Name, pod.Metadata.NamespaceProperty);
        }

        var stored = api.GetService("dev", "web")!;
        Assert.Equal("LoadBalancer", (string?)stored["spec"]!["type"]);
        Assert.Equal("web-abp-studio-intrcptn", (string?)stored["spec"]!["selector"]!["app"]);
        // The target port and the tier label were not set by the test and survive the replace.
        Assert.Equal(8080, (int)stored["spec"]!["ports"]![0]!["targetPort"]!);
        Assert.Equal("x", (string?)stored["metadata"]!["labels"]!["tier"]);
        Assert.Equal("LoadBalancer", (await client.CoreV1.ReadNamespacedServiceAsync("web", "dev")).Spec.Type);
        Assert.Null(api.Get("pods", "dev", "web-1"));
        Assert.NotNull(api.Get("pods", "dev", "db-1"));
    }

    [Fact]
    public async Task UnknownContextIsRefused_AndAMissingServiceSurfacesAs404()
    {
        // BuildConfigFromConfigFile throws for the unknown context inside Client, before any
        // request is made, and names the context in its message.
        var refused = Assert.Throws<KubeConfigException>(() => Client("no-such-ctx"));
        Assert.Contains("no-such-ctx", refused.Message);

        using var client = Client();
        // A missing service surfaces as a KubernetesApiException carrying 404 and a message of the
        // form services "nope" not found.
        var missing = await Assert.ThrowsAsync<KubernetesApiException>(() => client.CoreV1.ReadNamespacedServiceAsync("nope", "dev"));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("services \"nope\" not found", missing.Message);
    }
}
