// Stand-in for the management platform's token endpoint, the outside server that issues the agent
// controller's access tokens. Not the platform: it takes any non-empty client credentials (it has no
// registry of controllers) and issues HS256 JSON web tokens with the signing settings that
// 001_SytetoAgentController/appsettings.json names (Platform:Issuer, Platform:Audience,
// Platform:SigningKey; overridable with --Platform:...=...), or answers ErrorStatus when that is set.
// Run by hand: dotnet run --project stubs/PlatformStandIn -- 5090 [errorStatus]
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Stubs.Platform;

public sealed class PlatformStandIn : IAsyncDisposable
{
    private readonly WebApplication app;

    private PlatformStandIn(int port, string[] settings)
    {
        var builder = WebApplication.CreateBuilder(settings);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        this.app = builder.Build();
        var config = this.app.Configuration;
        var issuer = config["Platform:Issuer"] ?? "http://127.0.0.1:5090";
        var audience = config["Platform:Audience"] ?? "agent-controller";
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["Platform:SigningKey"] ?? "loopback-platform-stand-in-signing-key"));
        this.app.MapPost("/token", (HttpRequest request) => this.IssueToken(request.Form, issuer, audience, key));
    }

    /// <summary>
    /// When set, the token endpoint answers this status with a plain-text message instead of a token.
    /// </summary>
    public HttpStatusCode? ErrorStatus { get; set; }

    public string TokenUrl => this.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/token";

    public static async Task<PlatformStandIn> StartAsync(int port, params string[] settings)
    {
        var standIn = new PlatformStandIn(port, settings);
        await standIn.app.StartAsync();
        return standIn;
    }

    public static async Task Main(string[] args)
    {
        await using var standIn = await StartAsync(args.Length > 0 ? int.Parse(args[0]) : 5090, args.Skip(1).Where(a => a.StartsWith("--")).ToArray());
        if (args.Length > 1 && int.TryParse(args[1], out var status))
        {
            standIn.ErrorStatus = (HttpStatusCode)status;
        }

        Console.WriteLine($"Platform stand-in: POST {standIn.TokenUrl}");
        await standIn.app.WaitForShutdownAsync();
    }

    public ValueTask DisposeAsync() => this.app.DisposeAsync();

    private IResult IssueToken(IFormCollection form, string issuer, string audience, SecurityKey key)
    {
        if (this.ErrorStatus is { } status)
        {
            return Results.Text($"Platform answered {(int)status}.", statusCode: (int)status);
        }

        if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
        {
            return Results.Text("invalid_client", statusCode: StatusCodes.Status400BadRequest);
        }

        const int lifetime = 3600;
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Subject = new ClaimsIdentity([new Claim("sub", form["client_id"]!)]),
            Expires = DateTime.UtcNow.AddSeconds(lifetime),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
        });
        return Results.Json(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = lifetime });
    }
}
