// Stand-in for the maker's NuGet feeds (module installer and source-code packages, extension packages,
// the CLI's own package). A loopback NuGet v3 feed over the .nupkg files found in a folder (read anew
// on every request, so packages added later are served): the service index, the flat container
// (PackageBaseAddress/3.0.0) that the CLI's NuGet calls ask for, and the registration index
// (RegistrationsBaseUrl/3.6.0, id and version of each package) that `dotnet tool install`/`update`
// also read. Ids and versions come from the .nuspec inside each package; there is no push, delete,
// search or sign-in.
// Run by hand: dotnet run --project stubs/NugetFeedStandIn -- <port> <folder>
// Point a client at it with a NuGet.Config source:
//   <add key="feed" value="http://127.0.0.1:<port>/v3/index.json" allowInsecureConnections="true" />
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using NuGet.Packaging;
using NuGet.Versioning;

namespace Stubs.NugetFeed;

public sealed class NugetFeedStandIn : IDisposable
{
    private readonly WebApplication app;

    private NugetFeedStandIn(string folder, int port, TextWriter? log)
    {
        this.Folder = Path.GetFullPath(folder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        this.app = builder.Build();
        if (log != null)
        {
            this.app.Use(async (context, next) =>
            {
                await next();
                log.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
            });
        }

        this.app.MapGet("/v3/index.json", (HttpRequest request) => Results.Json(ServiceIndex(BaseUrl(request))));
        this.app.MapGet("/v3-flatcontainer/{id}/index.json", (string id) => this.Versions(id));
        this.app.MapGet("/v3-flatcontainer/{id}/{version}/{file}", (string id, string version, string file) => this.Content(id, version, file));
        this.app.MapGet("/v3/registration/{id}/index.json", (string id) => this.Registration(id));
    }

    /// <summary>The folder whose .nupkg files (subfolders included) are served.</summary>
    public string Folder { get; }

    public string BaseAddress => this.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>The service index, the URL a NuGet.Config source names.</summary>
    public string IndexUrl => this.BaseAddress + "/v3/index.json";

    /// <summary>Starts the feed on 127.0.0.1; port 0 picks a free port.</summary>
    public static NugetFeedStandIn Start(string folder, int port = 0, TextWriter? log = null)
    {
        var feed = new NugetFeedStandIn(folder, port, log);
        feed.app.StartAsync().GetAwaiter().GetResult();
        return feed;
    }

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: NugetFeedStandIn <port> <folder>");
            return 1;
        }

        using var feed = Start(args[1], port, Console.Out);
        Console.WriteLine($"NuGet feed stand-in: {feed.IndexUrl} serving {feed.Folder}");
        await feed.app.WaitForShutdownAsync();
        return 0;
    }

    public void Dispose() => this.app.DisposeAsync().AsTask().GetAwaiter().GetResult();

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static JsonObject ServiceIndex(string baseUrl) => new()
    {
        ["version"] = "3.0.0",
        ["resources"] = new JsonArray(
            new JsonObject { ["@id"] = baseUrl + "/v3-flatcontainer/", ["@type"] = "PackageBaseAddress/3.0.0" },
            new JsonObject { ["@id"] = baseUrl + "/v3/registration/", ["@type"] = "RegistrationsBaseUrl/3.6.0" })
    };

    /// <summary>The registration index (package metadata) of a package: one page holding every version inline.</summary>
    private IResult Registration(string id)
    {
        var packages = this.Find(id);
        return packages.Count == 0 ? Results.NotFound() : Results.Json(new JsonObject
        {
            ["items"] = new JsonArray(new JsonObject
            {
                ["lower"] = Lower(packages[0].Version),
                ["upper"] = Lower(packages[^1].Version),
                ["items"] = new JsonArray(packages.Select(p => (JsonNode)new JsonObject
                {
                    ["catalogEntry"] = new JsonObject { ["id"] = p.Id, ["version"] = p.Version.ToNormalizedString() },
                }).ToArray()),
            }),
        });
    }

    private IResult Versions(string id)
    {
        var packages = this.Find(id);
        return packages.Count == 0
            ? Results.NotFound()
            : Results.Json(new JsonObject { ["versions"] = new JsonArray(packages.Select(p => (JsonNode)Lower(p.Version)).ToArray()) });
    }

    private IResult Content(string id, string version, string file)
    {
        var package = this.Find(id, version);
        var name = $"{package?.Id}.{package?.Version.ToNormalizedString()}";
        if (package != null && file.Equals(name + ".nupkg", StringComparison.OrdinalIgnoreCase))
        {
            return Results.File(package.Path, "application/octet-stream");
        }

        if (package != null && file.Equals(package.Id + ".nuspec", StringComparison.OrdinalIgnoreCase))
        {
            using var reader = new PackageArchiveReader(package.Path);
            using var nuspec = new MemoryStream();
            reader.GetNuspec().CopyTo(nuspec);
            return Results.Bytes(nuspec.ToArray(), "application/xml");
        }

        return Results.NotFound();
    }

    private static string Lower(NuGetVersion version) => version.ToNormalizedString().ToLowerInvariant();

    /// <summary>The versions of a package, ascending; the first file wins where two hold the same version.</summary>
    private List<FeedPackage> Find(string id) => this.All()
        .Where(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        .DistinctBy(x => x.Version)
        .OrderBy(x => x.Version)
        .ToList();

    private FeedPackage? Find(string id, string version) =>
        NuGetVersion.TryParse(version, out var wanted) ? this.Find(id).FirstOrDefault(x => x.Version == wanted) : null;

    private IEnumerable<FeedPackage> All()
    {
        if (!Directory.Exists(this.Folder))
        {
            yield break;
        }

        foreach (var path in Directory.EnumerateFiles(this.Folder, "*.nupkg", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            NuspecReader nuspec;
            try
            {
                using var reader = new PackageArchiveReader(path);
                nuspec = reader.NuspecReader;
                _ = nuspec.GetIdentity();
            }
            catch (Exception)
            {
                continue; // not a readable package (or still being written): left out
            }

            yield return new FeedPackage(path, nuspec.GetId(), nuspec.GetVersion());
        }
    }

    private sealed record FeedPackage(string Path, string Id, NuGetVersion Version);
}
