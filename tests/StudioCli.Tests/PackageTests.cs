/*
 * Exercises package commands on a module the CLI itself generates: new-package from ABP and dotnet
 * templates, add-package-ref and its refusals, and the analyse command. Through the service
 * provider, it also checks potential reference lists and the analysis store. Most tests call
 * NewModuleAsync for a fresh solution in its own temporary folder, run commands through the shared
 * StudioCliFixture, and check the module's JSON with Package and the generated files with Read.
 * Refusals show up either as error text in the output, awaited with WaitForOutputAsync, or as
 * exceptions from RunInAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Packages.Analyzing;
using Volo.Abp.Studio.Packages.Referencing;
using Xunit;

namespace StudioCli.Tests;

/// <summary>new-package, add-package-ref and analyse, in a module that the CLI creates.</summary>
[Collection(StudioCliCollection.Name)]
public class PackageTests
{
    private readonly StudioCliFixture _cli;

    public PackageTests(StudioCliFixture cli)
    {
        _cli = cli;
    }

    /// <summary>A solution with the module Acme.Shop.Catalog in its folder; the module file's path.</summary>
    private async Task<string> NewModuleAsync()
    {
        var dir = Directory.CreateTempSubdirectory("pkg-").FullName;
        // new creates Acme.Shop in the folder, and new-module adds Acme.Shop.Catalog beside it;
        // the tests read that module's .abpmdl and .sln.
        await _cli.RunAsync("new", "Acme.Shop", "-o", dir);
        await _cli.RunAsync("new-module", "Acme.Shop.Catalog", "-o", dir);
        return Path.Combine(dir, "Acme.Shop.Catalog.abpmdl");
    }

    /// <summary>
    /// A package's files sit under src/&lt;package&gt; next to the module file.
    /// </summary>
    private static string Read(string module, string package, string file) =>
        File.ReadAllText(Path.Combine(Path.GetDirectoryName(module)!, "src", package, file));

    /// <summary>
    /// Returns null when the module file has no entry with that name; the bracket form keeps the
    /// dots in the name from being read as path steps.
    /// </summary>
    private static JToken? Package(string module, string name) =>
        JObject.Parse(File.ReadAllText(module)).SelectToken($"packages['{name}']");

    [Fact]
    public async Task New_package_renders_the_template_folder_and_the_module_lists_it()
    {
        var module = await NewModuleAsync();

        // --AddDomainShared true makes the template create Domain.Shared too, recorded with folder
        // "src" and referenced from the Domain csproj and module class.
        await _cli.RunAsync("new-package", "-t", "lib.domain", "-m", module, "-f", "src", "--AddDomainShared", "true");

        Assert.Equal("src/Acme.Shop.Catalog.Domain/Acme.Shop.Catalog.Domain.abppkg", Package(module, "Acme.Shop.Catalog.Domain")!["path"]!.ToString());
        Assert.Equal("src", Package(module, "Acme.Shop.Catalog.Domain.Shared")!["folder"]!.ToString());
        Assert.Contains("\"lib.domain\"", Read(module, "Acme.Shop.Catalog.Domain", "Acme.Shop.Catalog.Domain.abppkg"));
        Assert.Contains("../Acme.Shop.Catalog.Domain.Shared/Acme.Shop.Catalog.Domain.Shared.csproj", Read(module, "Acme.Shop.Catalog.Domain", "Acme.Shop.Catalog.Domain.csproj"));
        // The generated file name and class name differ: Shop.CatalogDomainModule.cs holds
        // AcmeShopCatalogDomainModule.
        var moduleClass = Read(module, "Acme.Shop.Catalog.Domain", "Shop.CatalogDomainModule.cs");
        Assert.Contains("namespace Acme.Shop.Catalog;", moduleClass);
        Assert.Contains("typeof(AcmeShopCatalogDomainSharedModule)", moduleClass);
        Assert.Contains("public class AcmeShopCatalogDomainModule : AbpModule", moduleClass);
        Assert.Contains(@"src\Acme.Shop.Catalog.Domain\Acme.Shop.Catalog.Domain.csproj", File.ReadAllText(Path.ChangeExtension(module, ".sln")));

        // A WebAssembly client calls the backend it is given, which allows the client's origin.
        await _cli.RunAsync("new-package", "-t", "host.http-api", "-m", module, "-f", "src");
        // The host.http-api package is created first so that --backend has a package to name.
        await _cli.RunAsync("new-package", "-t", "host.blazor-wasm", "-m", module, "-f", "src", "--backend", "Acme.Shop.Catalog.HttpApi.Host");
        var client = JObject.Parse(Read(module, "Acme.Shop.Catalog.Blazor.Client", "wwwroot/appsettings.json"));
        var backend = JObject.Parse(Read(module, "Acme.Shop.Catalog.HttpApi.Host", "appsettings.json"));
        // Each side points at the other: the client's base URL is the backend's SelfUrl, and the
        // backend's CORS origins are the client's SelfUrl.
        Assert.Equal(backend.SelectToken("App.SelfUrl")!.ToString(), client.SelectToken("RemoteServices.Default.BaseUrl")!.ToString());
        Assert.Equal(client.SelectToken("App.SelfUrl")!.ToString(), backend.SelectToken("App.CorsOrigins")!.ToString());
        Assert.Contains("bundle: would bundle the webassembly project", _cli.Output);
    }

    [Fact]
    public async Task New_package_from_a_dotnet_template_and_an_unknown_template()
    {
        var module = await NewModuleAsync();

        // csharp.console is a dotnet template; -n names the package, and the role written to its
        // .abppkg is the template name.
        await _cli.RunAsync("new-package", "-t", "csharp.console", "-n", "Acme.Shop.Catalog.Tool", "-m", module, "-f", "src");

        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(module)!, "src", "Acme.Shop.Catalog.Tool", "Program.cs")));
        Assert.Contains("\"csharp.console\"", Read(module, "Acme.Shop.Catalog.Tool", "Acme.Shop.Catalog.Tool.abppkg"));
        Assert.NotNull(Package(module, "Acme.Shop.Catalog.Tool"));

        // Runs without -f; the unknown template is reported and nothing is added to the module
        // file.
        await _cli.RunAsync("new-package", "-t", "lib.unknown", "-n", "Acme.Shop.Catalog.Unknown", "-m", module);
        Assert.Contains("AbpStudio:UndefinedPackageTemplate (Name: lib.unknown)", await _cli.WaitForOutputAsync("UndefinedPackageTemplate ("));
        Assert.Null(Package(module, "Acme.Shop.Catalog.Unknown"));
    }

    [Fact]
    public async Task Add_package_ref_adds_the_project_reference_and_the_module_dependency_once()
    {
        var module = await NewModuleAsync();
        var src = Path.Combine(Path.GetDirectoryName(module)!, "src");
        await _cli.RunAsync("new-package", "-t", "lib.domain", "-m", module, "-f", "src");
        await _cli.RunAsync("new-package", "-t", "lib.application", "-m", module, "-f", "src");

        // Run from the Application package folder, the package that gains the reference.
        await _cli.RunInAsync(Path.Combine(src, "Acme.Shop.Catalog.Application"), "add-package-ref", "Acme.Shop.Catalog.Domain");

        Assert.Contains("<ProjectReference Include=\"../Acme.Shop.Catalog.Domain/Acme.Shop.Catalog.Domain.csproj\" />",
            Read(module, "Acme.Shop.Catalog.Application", "Acme.Shop.Catalog.Application.csproj"));
        // Besides the csproj reference, the module class gains the Domain module as a dependency.
        Assert.Contains("typeof(AcmeShopCatalogDomainModule)", Read(module, "Acme.Shop.Catalog.Application", "Shop.CatalogApplicationModule.cs"));

        // Refused: the same reference again, a reference back that closes a loop, a package of no module.
        await _cli.RunInAsync(Path.Combine(src, "Acme.Shop.Catalog.Application"), "add-package-ref", "Acme.Shop.Catalog.Domain");
        Assert.Contains("AbpStudio:PackageAlreadyReferenced (Package: Acme.Shop.Catalog.Domain)", await _cli.WaitForOutputAsync("PackageAlreadyReferenced ("));

        // Domain referencing Application would close the loop Application → Domain → Application;
        // the Domain csproj stays free of any Application mention.
        await _cli.RunInAsync(Path.Combine(src, "Acme.Shop.Catalog.Domain"), "add-package-ref", "Acme.Shop.Catalog.Application");
        Assert.Contains("AbpStudio:CircularPackageReference (Package: Acme.Shop.Catalog.Application)", await _cli.WaitForOutputAsync("CircularPackageReference ("));
        Assert.DoesNotContain("Application", Read(module, "Acme.Shop.Catalog.Domain", "Acme.Shop.Catalog.Domain.csproj"));

        // A package that no module lists surfaces as a KeyNotFoundException naming it, not as an
        // output message.
        var outside = await Assert.ThrowsAsync<KeyNotFoundException>(() =>
            _cli.RunInAsync(Path.Combine(src, "Acme.Shop.Catalog.Domain"), "add-package-ref", "Acme.Blog.Domain"));
        Assert.Contains("'Acme.Blog.Domain'", outside.Message);
    }

    [Fact]
    public async Task Analyse_stops_at_the_licensed_analyser_without_a_developer_key()
    {
        var module = await NewModuleAsync();
        await _cli.RunAsync("new-package", "-t", "lib.domain", "-m", module, "-f", "src", "--AddDomainShared", "true");

        // The licence code of the developer key, which the refusing licence service never grants, is
        // read before any analyser project is written.
        var error = await Assert.ThrowsAsync<NullReferenceException>(() => _cli.RunInAsync(Path.GetDirectoryName(module)!, "analyse"));

        // The developer key stays null and the stack trace passes through
        // StudioPackageAnalyzer.AnalyzeAsync, after the two packages that new-package just added
        // were counted.
        Assert.Null(StudioModelHandler.DeveloperApiKey);
        Assert.Contains("StudioPackageAnalyzer.AnalyzeAsync", error.StackTrace);
        Assert.Contains("Analysing 2 package(s)...", await _cli.WaitForOutputAsync("Analysing"));
    }

    [Fact]
    public async Task Reference_potentials_find_indirect_references_and_the_analysis_store_follows_the_file_hash()
    {
        // Utils is searched first and reaches neither Domain nor Domain.Shared, which the host reaches through Application.
        var dir = Directory.CreateTempSubdirectory("pkg-").FullName;
        // Reference chain Host → Application → Domain → Domain.Shared, with Utils referencing
        // nothing.
        var references = new Dictionary<string, string> { ["Utils"] = "", ["Domain.Shared"] = "", ["Domain"] = "Domain.Shared", ["Application"] = "Domain", ["Host"] = "Application" };
        foreach (var (name, reference) in references)
        {
            File.WriteAllText(Path.Combine(dir, $"A.{name}.abppkg"), "{}");
            // A package with no reference gets an empty <Project />; each other gets one
            // ProjectReference to a sibling csproj, e.g. A.Domain.csproj references
            // A.Domain.Shared.csproj.
            File.WriteAllText(Path.Combine(dir, $"A.{name}.csproj"), reference == "" ? "<Project />" : $"<Project><ItemGroup><ProjectReference Include=\"A.{reference}.csproj\" /></ItemGroup></Project>");
        }

        // The module lists every package as A.<name> with its .abppkg path.
        File.WriteAllText(Path.Combine(dir, "A.abpmdl"), new JObject { ["packages"] = new JObject(references.Keys.Select(n => new JProperty("A." + n, new JObject { ["path"] = $"A.{n}.abppkg" }))) }.ToString());
        var services = _cli.Application.ServiceProvider;
        // Potentials are computed from A.Host.abppkg's point of view; Domain.Shared is reached
        // through Application and Domain, so it counts as indirectly referenced.
        var potentials = await services.GetRequiredService<IPackageManager>().GetPotentialReferenceListAsync(Path.Combine(dir, "A.abpmdl"), Path.Combine(dir, "A.Host.abppkg"));
        Assert.Equal(PackageReferenceCompatibility.IndirectlyReferenced, potentials.Single(p => p.Name == "A.Domain.Shared").Compatibility);

        // A new hash in the analysis file replaces the cached analysis.
        var package = new PackageInfo(Path.Combine(dir, "A.Domain.abppkg"), null);
        File.WriteAllText(package.Path + ".analyze.json", """{ "hash": "h1" }""");
        // The first read caches the analysis with hash h1 and no contents.
        await services.GetRequiredService<IAnalyzeStore>().GetOrNullAsync(package);
        File.WriteAllText(package.Path + ".analyze.json", """{ "hash": "h2", "contents": [ { "contentType": "aggregateRoot", "name": "Book" } ] }""");
        // The second read sees hash h2 and returns the new contents, one aggregate root, instead
        // of the cached h1 analysis.
        var model = await services.GetRequiredService<IAnalyzeStore>().GetOrNullAsync(package);
        Assert.Equal("h2", model.Hash);
        Assert.Single(model.Contents);
    }
}
