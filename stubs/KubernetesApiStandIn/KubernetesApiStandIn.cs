// Stand-in for a Kubernetes cluster's API server, the outside server that the k8s client (003_k8s)
// talks to. Not a cluster: it runs nothing and schedules nothing. It answers, from an in-memory set
// of objects it is given (services, pods, ingresses, ingress classes), the calls the client makes:
// list (with a label selector), get, replace (PUT, which keeps the stored status as the API does) and
// delete, in the core group (/api/v1) and in named groups (/apis/{group}/{version}); unknown
// objects give a 404 Status. When Token is set, requests without "Authorization: Bearer <Token>"
// get a 401 Status.
// Run by hand: dotnet run --project stubs/KubernetesApiStandIn -- 8001 objects.json [token]
// where objects.json is a JSON array of services, or an object such as
// {"services": [...], "pods": [...], "ingresses": [...], "ingressclasses": [...]}.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Stubs.Kubernetes;

public sealed class KubernetesApiStandIn : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly object gate = new();
    private readonly Dictionary<string, List<JsonObject>> objects = new(StringComparer.Ordinal);
    private readonly List<JsonObject> replaced = new();

    private KubernetesApiStandIn(int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        this.app = builder.Build();
        this.app.Use(async (context, next) =>
        {
            if (this.Token != null && context.Request.Headers.Authorization != "Bearer " + this.Token)
            {
                await Status(401, "Unauthorized", "Unauthorized").ExecuteAsync(context);
                return;
            }

            await next(context);
        });
        foreach (var prefix in new[] { "/api/{version}", "/apis/{group}/{version}" })
        {
            this.app.MapGet(prefix + "/{resource}", (string resource, string? labelSelector) => this.List(resource, null, labelSelector));
            this.app.MapGet(prefix + "/namespaces/{ns}/{resource}", (string ns, string resource, string? labelSelector) => this.List(resource, ns, labelSelector));
            this.app.MapGet(prefix + "/namespaces/{ns}/{resource}/{name}", (string ns, string resource, string name) => this.Read(resource, ns, name));
            this.app.MapPut(prefix + "/namespaces/{ns}/{resource}/{name}", (string ns, string resource, string name, JsonObject body) => this.Replace(resource, ns, name, body));
            this.app.MapDelete(prefix + "/namespaces/{ns}/{resource}/{name}", (string ns, string resource, string name) => this.Delete(resource, ns, name));
        }
    }

    /// <summary>
    /// When set, every request must carry this bearer token.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// The address to put as a kubeconfig cluster's server.
    /// </summary>
    public string Url => this.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>
    /// Copies of the bodies of the replace requests it took, in order.
    /// </summary>
    public IReadOnlyList<JsonObject> Replaced
    {
        get
        {
            lock (this.gate)
            {
                return this.replaced.Select(x => (JsonObject)x.DeepClone()).ToList();
            }
        }
    }

    /// <summary>
    /// Starts on 127.0.0.1; port 0 takes a free port.
    /// </summary>
    public static async Task<KubernetesApiStandIn> StartAsync(int port = 0)
    {
        var standIn = new KubernetesApiStandIn(port);
        await standIn.app.StartAsync();
        return standIn;
    }

    public static async Task Main(string[] args)
    {
        await using var standIn = await StartAsync(args.Length > 0 ? int.Parse(args[0]) : 8001);
        standIn.Token = args.Length > 2 ? args[2] : null;
        if (args.Length > 1)
        {
            standIn.AddAll(JsonNode.Parse(await File.ReadAllTextAsync(args[1]))!);
        }

        Console.WriteLine($"Kubernetes API stand-in: {standIn.Url}");
        await standIn.app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Adds or replaces an object of a resource ("services", "pods", "ingresses", "ingressclasses"),
    /// keyed by its metadata.namespace (none for cluster-wide objects) and metadata.name.
    /// </summary>
    public void Add(string resource, JsonObject item)
    {
        var ns = (string?)item["metadata"]?["namespace"];
        var name = (string?)item["metadata"]?["name"] ?? throw new ArgumentException("metadata.name is required.", nameof(item));
        lock (this.gate)
        {
            var items = this.Items(resource);
            items.RemoveAll(x => Matches(x, ns, name));
            items.Add((JsonObject)item.DeepClone());
        }
    }

    public void AddService(JsonObject service) => this.Add("services", service);

    /// <summary>
    /// A copy of an object as it is held now, or null.
    /// </summary>
    public JsonObject? Get(string resource, string? ns, string name)
    {
        lock (this.gate)
        {
            return (JsonObject?)this.Items(resource).FirstOrDefault(x => Matches(x, ns, name))?.DeepClone();
        }
    }

    public JsonObject? GetService(string ns, string name) => this.Get("services", ns, name);

    public ValueTask DisposeAsync() => this.app.DisposeAsync();

    private void AddAll(JsonNode root)
    {
        var groups = root is JsonArray services
            ? new Dictionary<string, JsonNode?> { ["services"] = services }
            : root.AsObject().ToDictionary(x => x.Key, x => x.Value);
        foreach (var (resource, items) in groups)
        {
            foreach (var item in items!.AsArray())
            {
                this.Add(resource, item!.AsObject());
            }
        }
    }

    private IResult List(string resource, string? ns, string? labelSelector)
    {
        // Equality terms only: "app=web,tier=front" (or "app==web").
        var terms = (labelSelector ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(term => term.Split('=', 2))
            .Select(pair => (Key: pair[0].Trim(), Value: pair.Length > 1 ? pair[1].TrimStart('=').Trim() : null))
            .ToList();
        lock (this.gate)
        {
            var items = this.Items(resource)
                .Where(x => ns == null || (string?)x["metadata"]?["namespace"] == ns)
                .Where(x => terms.All(t => t.Value != null && (string?)x["metadata"]?["labels"]?[t.Key] == t.Value))
                .Select(x => (JsonNode)x.DeepClone())
                .ToArray();
            return Results.Json(new JsonObject { ["apiVersion"] = "v1", ["items"] = new JsonArray(items) });
        }
    }

    private IResult Read(string resource, string ns, string name) =>
        this.Get(resource, ns, name) is { } found ? Results.Json(found) : NotFound(resource, name);

    private IResult Replace(string resource, string ns, string name, JsonObject body)
    {
        if ((string?)body["metadata"]?["name"] != name)
        {
            return Status(400, "BadRequest", $"the name of the object ({(string?)body["metadata"]?["name"]}) does not match the name on the URL ({name})");
        }

        lock (this.gate)
        {
            var items = this.Items(resource);
            var index = items.FindIndex(x => Matches(x, ns, name));
            if (index < 0)
            {
                return NotFound(resource, name);
            }

            this.replaced.Add((JsonObject)body.DeepClone());
            var stored = (JsonObject)body.DeepClone();
            stored["metadata"]!["namespace"] = ns;
            stored.Remove("status");
            if (items[index]["status"] is { } status)
            {
                stored["status"] = status.DeepClone();
            }

            items[index] = stored;
            return Results.Json(stored.DeepClone());
        }
    }

    private IResult Delete(string resource, string ns, string name)
    {
        lock (this.gate)
        {
            var items = this.Items(resource);
            var found = items.FirstOrDefault(x => Matches(x, ns, name));
            if (found == null)
            {
                return NotFound(resource, name);
            }

            items.Remove(found);
            return Results.Json(found);
        }
    }

    private List<JsonObject> Items(string resource) =>
        this.objects.TryGetValue(resource, out var items) ? items : this.objects[resource] = new List<JsonObject>();

    private static bool Matches(JsonObject item, string? ns, string name) =>
        (string?)item["metadata"]?["name"] == name && (string?)item["metadata"]?["namespace"] == ns;

    private static IResult NotFound(string resource, string name) => Status(404, "NotFound", $"{resource} \"{name}\" not found");

    private static IResult Status(int code, string reason, string message) =>
        Results.Json(new JsonObject { ["kind"] = "Status", ["apiVersion"] = "v1", ["status"] = "Failure", ["message"] = message, ["reason"] = reason, ["code"] = code }, statusCode: code);
}
