// Stand-in for wg-easy, the WireGuard server with a web API that kube-connect installs in the cluster
// (its helm chart) and reaches at abp-wg-easy:<port>. Not a WireGuard server: it opens no tunnel and
// its keys are random bytes, not key pairs. It answers the calls the Studio's WireGuardService makes,
// on wg-easy's routes: POST /api/session {"password"} (a session cookie; 401 for another password),
// GET /api/wireguard/client (the clients), POST /api/wireguard/client {"name"} (adds one) and
// GET /api/wireguard/client/{id}/configuration (its wg-quick configuration, the endpoint being the
// WG_HOST:WG_PORT it was given); without a session every /api/wireguard call gets a 401.
// Run by hand: dotnet run --project stubs/WgEasyStandIn -- <port> <password> [<wg host> <wg port>]
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Stubs.WgEasy;

public sealed class WgEasyStandIn : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly HashSet<string> sessions = new();
    private readonly List<JsonObject> clients = new();
    private readonly string serverPublicKey = Key();

    private WgEasyStandIn(int port, string password, string wgHost, int wgPort)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        this.app = builder.Build();
        this.app.MapPost("/api/session", (JsonObject body, HttpContext context) =>
        {
            if ((string?)body["password"] != password)
            {
                return Results.Json(new JsonObject { ["error"] = "Incorrect Password" }, statusCode: 401);
            }

            var session = Guid.NewGuid().ToString("N");
            lock (this.sessions)
            {
                this.sessions.Add(session);
            }

            context.Response.Cookies.Append("connect.sid", session);
            return Results.NoContent();
        });
        var api = this.app.MapGroup("/api/wireguard").AddEndpointFilter(async (context, next) =>
        {
            lock (this.sessions)
            {
                if (!this.sessions.Contains(context.HttpContext.Request.Cookies["connect.sid"] ?? ""))
                {
                    return Results.Json(new JsonObject { ["error"] = "Not Logged In" }, statusCode: 401);
                }
            }

            return await next(context);
        });
        api.MapGet("/client", () =>
        {
            lock (this.clients)
            {
                return Results.Json(new JsonArray(this.clients.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = (string?)c["id"], ["name"] = (string?)c["name"], ["address"] = (string?)c["address"], ["publicKey"] = (string?)c["publicKey"]
                }).ToArray()));
            }
        });
        api.MapPost("/client", (JsonObject body) =>
        {
            lock (this.clients)
            {
                this.clients.Add(new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["name"] = (string?)body["name"], ["address"] = $"10.8.0.{this.clients.Count + 2}",
                    ["privateKey"] = Key(), ["publicKey"] = Key(), ["preSharedKey"] = Key()
                });
            }

            return Results.Json(new JsonObject { ["success"] = true });
        });
        api.MapGet("/client/{id}/configuration", (string id) =>
        {
            lock (this.clients)
            {
                var c = this.clients.FirstOrDefault(x => (string?)x["id"] == id);
                return c == null
                    ? Results.Json(new JsonObject { ["error"] = "Client Not Found: " + id }, statusCode: 404)
                    : Results.Text($"[Interface]\nPrivateKey = {c["privateKey"]}\nAddress = {c["address"]}/24\nMTU = 1420\n\n" +
                                   $"[Peer]\nPublicKey = {this.serverPublicKey}\nPresharedKey = {c["preSharedKey"]}\n" +
                                   $"AllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 0\nEndpoint = {wgHost}:{wgPort}\n");
            }
        });
    }

    /// <summary>The address to put as the abp-wg-easy service's port (and the hosts record's address).</summary>
    public Uri Url => new(this.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());

    /// <summary>The names of the clients made so far.</summary>
    public IReadOnlyList<string> ClientNames
    {
        get
        {
            lock (this.clients)
            {
                return this.clients.Select(c => (string)c["name"]!).ToList();
            }
        }
    }

    /// <summary>Starts on 127.0.0.1; port 0 takes a free port.</summary>
    public static async Task<WgEasyStandIn> StartAsync(string password, int port = 0, string wgHost = "abp-wg-easy-vpn", int wgPort = 51820)
    {
        var standIn = new WgEasyStandIn(port, password, wgHost, wgPort);
        await standIn.app.StartAsync();
        return standIn;
    }

    public static async Task Main(string[] args)
    {
        await using var standIn = await StartAsync(args[1], int.Parse(args[0]), args.Length > 2 ? args[2] : "abp-wg-easy-vpn", args.Length > 3 ? int.Parse(args[3]) : 51820);
        Console.WriteLine($"wg-easy stand-in: {standIn.Url}");
        await standIn.app.WaitForShutdownAsync();
    }

    public ValueTask DisposeAsync() => this.app.DisposeAsync();

    private static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
