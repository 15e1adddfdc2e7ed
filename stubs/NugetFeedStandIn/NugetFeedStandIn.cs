// Stand-in for the maker's NuGet feeds (module installer and source-code packages, extension packages,
// the CLI's own package). A loopback NuGet v3 feed over the .nupkg files found in a folder (read anew
// on every request, so packages added later are served): the service index, the flat container
// (PackageBaseAddress/3.0.0), the registration (RegistrationsBaseUrl) and search (SearchQueryService)
// resources. Ids, versions and metadata come from the .nuspec inside each package. Every package is
// listed; there is no push, delete or sign-in.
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
        this.app.MapGet("/v3/registration/{id}/index.json", (HttpRequest request, string id) => this.Registration(BaseUrl(request), id));
        this.app.MapGet("/v3/registration/{id}/{version}.json", (HttpRequest request, string id, string version) => this.RegistrationLeaf(BaseUrl(request), id, version));
        this.app.MapGet("/v3/query", (HttpRequest request) => this.Search(BaseUrl(request), request.Query));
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

    private static JsonObject ServiceIndex(string baseUrl)
    {
        var resources = new JsonArray();
        void Add(string url, params string[] types)
        {
            foreach (var type in types)
            {
                resources.Add(new JsonObject { ["@id"] = url, ["@type"] = type });
            }
        }

        Add(baseUrl + "/v3-flatcontainer/", "PackageBaseAddress/3.0.0");
        Add(baseUrl + "/v3/registration/", "RegistrationsBaseUrl", "RegistrationsBaseUrl/3.0.0-beta", "RegistrationsBaseUrl/3.0.0-rc", "RegistrationsBaseUrl/3.4.0", "RegistrationsBaseUrl/3.6.0", "RegistrationsBaseUrl/Versioned");
        Add(baseUrl + "/v3/query", "SearchQueryService", "SearchQueryService/3.0.0-beta", "SearchQueryService/3.0.0-rc", "SearchQueryService/3.5.0");
        return new JsonObject { ["version"] = "3.0.0", ["resources"] = resources };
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

    private IResult Registration(string baseUrl, string id)
    {
        var packages = this.Find(id);
        if (packages.Count == 0)
        {
            return Results.NotFound();
        }

        var index = $"{baseUrl}/v3/registration/{Lower(id)}/index.json";
        var page = new JsonObject
        {
            ["@id"] = $"{index}#page/{Lower(packages[0].Version)}/{Lower(packages[^1].Version)}",
            ["count"] = packages.Count,
            ["lower"] = packages[0].Version.ToNormalizedString(),
            ["upper"] = packages[^1].Version.ToNormalizedString(),
            ["parent"] = index,
            ["items"] = new JsonArray(packages.Select(p => (JsonNode)new JsonObject
            {
                ["@id"] = LeafUrl(baseUrl, p),
                ["@type"] = "Package",
                ["catalogEntry"] = CatalogEntry(baseUrl, p),
                ["packageContent"] = ContentUrl(baseUrl, p),
                ["registration"] = index,
            }).ToArray()),
        };
        return Results.Json(new JsonObject { ["@id"] = index, ["count"] = 1, ["items"] = new JsonArray(page) });
    }

    private IResult RegistrationLeaf(string baseUrl, string id, string version)
    {
        var package = this.Find(id, version);
        return package == null
            ? Results.NotFound()
            : Results.Json(new JsonObject
            {
                ["@id"] = LeafUrl(baseUrl, package),
                ["catalogEntry"] = LeafUrl(baseUrl, package),
                ["listed"] = true,
                ["packageContent"] = ContentUrl(baseUrl, package),
                ["published"] = package.Published,
                ["registration"] = $"{baseUrl}/v3/registration/{Lower(package.Id)}/index.json",
            });
    }

    /// <summary>
    /// Every term of q must occur (ignoring case) in the id, title, description or tags, or, as
    /// "id:x" / "packageid:x", be the id. Without prerelease=true only stable versions count;
    /// packageType keeps the packages whose latest version has that type.
    /// </summary>
    private IResult Search(string baseUrl, IQueryCollection query)
    {
        var terms = query["q"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var prerelease = bool.TryParse(query["prerelease"], out var p) && p;
        var packageType = query["packageType"].ToString();
        var results = this.All()
            .Where(x => prerelease || !x.Version.IsPrerelease)
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(x => x.Version).ToList())
            .Where(versions => terms.All(term => Matches(versions[^1], term)))
            .Where(versions => packageType.Length == 0 || versions[^1].Nuspec.GetPackageTypes().Any(t => t.Name.Equals(packageType, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(versions => versions[0].Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var skip = int.TryParse(query["skip"], out var s) ? s : 0;
        var take = int.TryParse(query["take"], out var t) ? t : 20;
        var data = results.Skip(skip).Take(take).Select(versions =>
        {
            var latest = versions[^1];
            var entry = new JsonObject
            {
                ["@id"] = $"{baseUrl}/v3/registration/{Lower(latest.Id)}/index.json",
                ["@type"] = "Package",
                ["registration"] = $"{baseUrl}/v3/registration/{Lower(latest.Id)}/index.json",
                ["totalDownloads"] = 0,
                ["verified"] = false,
                ["packageTypes"] = new JsonArray(PackageTypes(latest).Select(x => (JsonNode)new JsonObject { ["name"] = x }).ToArray()),
                ["versions"] = new JsonArray(versions.Select(v => (JsonNode)new JsonObject
                {
                    ["version"] = v.Version.ToNormalizedString(),
                    ["downloads"] = 0,
                    ["@id"] = LeafUrl(baseUrl, v),
                }).ToArray()),
            };
            foreach (var (key, value) in Metadata(latest))
            {
                entry[key] = value;
            }

            return (JsonNode)entry;
        });
        return Results.Json(new JsonObject { ["totalHits"] = results.Count, ["data"] = new JsonArray(data.ToArray()) });
    }

    private static bool Matches(FeedPackage package, string term)
    {
        var colon = term.IndexOf(':');
        if (colon > 0 && term[..colon].ToLowerInvariant() is "id" or "packageid")
        {
            return package.Id.Equals(term[(colon + 1)..], StringComparison.OrdinalIgnoreCase);
        }

        var nuspec = package.Nuspec;
        return new[] { package.Id, nuspec.GetTitle(), nuspec.GetDescription(), nuspec.GetTags() }
            .Any(x => x?.Contains(term, StringComparison.OrdinalIgnoreCase) == true);
    }

    private static JsonObject CatalogEntry(string baseUrl, FeedPackage package)
    {
        var entry = new JsonObject
        {
            ["@id"] = LeafUrl(baseUrl, package),
            ["@type"] = "PackageDetails",
            ["listed"] = true,
            ["published"] = package.Published,
            ["packageContent"] = ContentUrl(baseUrl, package),
            ["requireLicenseAcceptance"] = package.Nuspec.GetRequireLicenseAcceptance(),
            ["dependencyGroups"] = new JsonArray(package.Nuspec.GetDependencyGroups().Select(g => (JsonNode)new JsonObject
            {
                ["targetFramework"] = g.TargetFramework.GetShortFolderName(),
                ["dependencies"] = new JsonArray(g.Packages.Select(d => (JsonNode)new JsonObject
                {
                    ["id"] = d.Id,
                    ["range"] = d.VersionRange.ToNormalizedString(),
                }).ToArray()),
            }).ToArray()),
        };
        foreach (var (key, value) in Metadata(package))
        {
            entry[key] = value;
        }

        return entry;
    }

    /// <summary>The nuspec fields that registration and search results share.</summary>
    private static IEnumerable<(string, JsonNode?)> Metadata(FeedPackage package)
    {
        var nuspec = package.Nuspec;
        yield return ("id", package.Id);
        yield return ("version", package.Version.ToFullString());
        yield return ("authors", nuspec.GetAuthors());
        yield return ("description", nuspec.GetDescription());
        yield return ("summary", nuspec.GetSummary());
        yield return ("title", nuspec.GetTitle());
        yield return ("projectUrl", nuspec.GetProjectUrl());
        yield return ("iconUrl", nuspec.GetIconUrl());
        yield return ("licenseUrl", nuspec.GetLicenseUrl());
        yield return ("tags", new JsonArray(nuspec.GetTags().Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => (JsonNode)x).ToArray()));
    }

    private static IEnumerable<string> PackageTypes(FeedPackage package)
    {
        var types = package.Nuspec.GetPackageTypes().Select(x => x.Name).ToList();
        return types.Count == 0 ? ["Dependency"] : types;
    }

    private static string Lower(string text) => text.ToLowerInvariant();

    private static string Lower(NuGetVersion version) => version.ToNormalizedString().ToLowerInvariant();

    private static string LeafUrl(string baseUrl, FeedPackage package) => $"{baseUrl}/v3/registration/{Lower(package.Id)}/{Lower(package.Version)}.json";

    private static string ContentUrl(string baseUrl, FeedPackage package)
    {
        var id = Lower(package.Id);
        var version = Lower(package.Version);
        return $"{baseUrl}/v3-flatcontainer/{id}/{version}/{id}.{version}.nupkg";
    }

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

            yield return new FeedPackage(path, nuspec.GetId(), nuspec.GetVersion(), nuspec, File.GetLastWriteTimeUtc(path).ToString("O"));
        }
    }

    private sealed record FeedPackage(string Path, string Id, NuGetVersion Version, NuspecReader Nuspec, string Published);
}
