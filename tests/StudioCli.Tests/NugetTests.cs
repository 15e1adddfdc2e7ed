/*
 * Builds a local NuGet feed once for the test class and runs the CLI's NuGet-backed commands
 * against it: module listing and source download, adding source code, installing packages or local
 * modules, updates and previews, extension checks, and the CLI's own version check, update and
 * removal. NugetFeed packs the packages into a temporary folder and starts NugetFeedStandIn over
 * it. It then rewrites the home NuGet.Config to name that feed and clears NugetPackageManager's
 * cached sources each time; Dispose puts the saved config back. Before each test the module list
 * is registered as the module source "acme", and it is removed afterwards. Tests build fresh shop
 * solutions with CreateShop and read back the files the commands changed. Most commands run
 * in-process through the shared StudioCliFixture; commands that end their process run as a
 * separate dotnet process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Stubs.NugetFeed;
using Volo.Abp.Studio.Cli;
using Volo.Abp.Studio.Cli.Commands;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Modules.Installing;
using Volo.Abp.Studio.Nuget;
using Xunit;

namespace StudioCli.Tests;

/// <summary>
/// The loopback feed the NuGet tests fetch from (module Acme.Blog 1.0.0 and 1.1.0 as source code and
/// installer, module Volo.Blogging up to 1.2.0-rc.1 as installer and domain package, a newer CLI tool,
/// an extension), named in the fixture home's NuGet.Config while they run.
/// </summary>
public sealed class NugetFeed : IDisposable
{
    /// <summary>
    /// Files of the Acme.Blog module, keyed by their path inside the module. The constructor zips
    /// them into the source-code package and reuses two entries in the installer, and
    /// InstallLocalBlogAsync writes them to disk, so all three stay in step. The domain csproj has
    /// no references, so Csproj("") gives it no ItemGroup.
    /// </summary>
    public static readonly Dictionary<string, string> BlogSource = new()
    {
        ["Acme.Blog.abpmdl"] = """{ "packages": { "Acme.Blog.Domain": { "path": "src/Acme.Blog.Domain/Acme.Blog.Domain.abppkg" } } }""",
        ["src/Acme.Blog.Domain/Acme.Blog.Domain.abppkg"] = """{ "role": "lib.domain" }""",
        ["src/Acme.Blog.Domain/Acme.Blog.Domain.csproj"] = Csproj(""),
        ["src/Acme.Blog.Domain/BlogDomainModule.cs"] = "namespace Acme.Blog;\n\npublic class BlogDomainModule\n{\n}\n",
    };

    /// <summary>
    /// The user-level NuGet.Config under HOME, the file that Use rewrites to add or drop the feed.
    /// </summary>
    private readonly string _config = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".nuget", "NuGet", "NuGet.Config");
    private readonly string _offlineConfig;

    public NugetFeedStandIn Feed { get; }

    public string ModuleList { get; }

    public NugetFeed()
    {
        // Saved before any rewrite. Use(null) writes this text back, and every other Use call
        // builds on it, so sources never pile up across calls.
        _offlineConfig = File.ReadAllText(_config);
        var folder = Directory.CreateTempSubdirectory("studio-cli-feed-").FullName;
        var zip = new MemoryStream();
        // The archive is disposed before zip.ToArray() below so that its central directory is
        // written; leaveOpen keeps the MemoryStream usable after that.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in BlogSource)
            {
                using var entry = new StreamWriter(archive.CreateEntry(name).Open());
                entry.Write(text);
            }
        }

        // Three Volo.Blogging versions, so update picks 1.1.0 as the newest stable version and
        // switch-to-preview picks 1.2.0-rc.1.
        foreach (var version in new[] { "1.0.0", "1.1.0", "1.2.0-rc.1" })
        {
            NupkgFile.Create(folder, "Volo.Blogging.Domain", version, new Dictionary<string, string> { ["lib/net9.0/readme.txt"] = "stand-in" });
            NupkgFile.Create(folder, "Volo.Blogging.Installer", version, new Dictionary<string, string>
            {
                ["content/Volo.Blogging.abpmdl"] = """{ "packages": { "Volo.Blogging.Domain": { "path": "src/Volo.Blogging.Domain/Volo.Blogging.Domain.abppkg" } } }""",
                ["content/src/Volo.Blogging.Domain/Volo.Blogging.Domain.abppkg"] = """{ "role": "lib.domain" }""",
            });
        }

        // Two Acme.Blog versions: commands without -v take 1.1.0, and 1.0.0 serves an explicit -v
        // 1.0.0. The installer's .analyze.json lists BlogDomainModule, which install-module adds
        // as typeof(BlogDomainModule) to the shop's module class. The same zipped bytes go into
        // both source-code versions.
        foreach (var version in new[] { "1.0.0", "1.1.0" })
        {
            NupkgFile.Create(folder, "Acme.Blog.SourceCode", version, new Dictionary<string, byte[]> { ["content/Acme.Blog.zip"] = zip.ToArray() });
            NupkgFile.Create(folder, "Acme.Blog.Installer", version, new Dictionary<string, string>
            {
                ["content/Acme.Blog.abpmdl"] = BlogSource["Acme.Blog.abpmdl"],
                ["content/src/Acme.Blog.Domain/Acme.Blog.Domain.abppkg"] = BlogSource["src/Acme.Blog.Domain/Acme.Blog.Domain.abppkg"],
                ["content/src/Acme.Blog.Domain/Acme.Blog.Domain.abppkg.analyze.json"] =
                    """{ "contents": [ { "contentType": "abpModule", "namespace": "Acme.Blog", "name": "BlogDomainModule" } ] }""",
            });
        }

        // Version 2.0.0 is what check_version reports as newer and what cli update installs.
        PackTool(folder, "Volo.Abp.Studio.Cli", "2.0.0");
        NupkgFile.Create(folder, "Acme.Studio.Extension", "1.0.0", new Dictionary<string, string> { ["lib/net9.0/readme.txt"] = "stand-in" });
        // Acme.Forum is listed but has no package on the feed; it only shows up in module lists.
        ModuleList = Path.Combine(folder, "modules.json");
        File.WriteAllText(ModuleList, """{ "Modules": { "Acme.Blog": {}, "Acme.Forum": {} } }""");
        // The feed starts only after every package is in the folder, and only then is it named in
        // the config.
        Feed = NugetFeedStandIn.Start(folder);
        Use(Feed.IndexUrl);
    }

    /// <summary>
    /// Wraps raw ProjectReference or PackageReference lines in a net10.0 SDK project. The caller's
    /// text goes in unchanged, so each line must carry its own indent and trailing newline; an
    /// empty string leaves out the ItemGroup.
    /// </summary>
    public static string Csproj(string references) =>
        "<Project Sdk=\"Microsoft.NET.Sdk\">\n  <PropertyGroup>\n    <TargetFramework>net10.0</TargetFramework>\n  </PropertyGroup>\n" +
        (references == "" ? "" : "  <ItemGroup>\n" + references + "  </ItemGroup>\n") + "</Project>\n";

    /// <summary>Packs a one-line program as a .NET tool package (command "abp") into the folder.</summary>
    private static void PackTool(string folder, string id, string version)
    {
        var project = Directory.CreateTempSubdirectory("studio-cli-tool-").FullName;
        File.WriteAllText(Path.Combine(project, "Program.cs"), $"System.Console.WriteLine(\"tool {version}\");");
        File.WriteAllText(Path.Combine(project, "Tool.csproj"), $"""
            <Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework>
            <PackAsTool>true</PackAsTool><ToolCommandName>abp</ToolCommandName><PackageId>{id}</PackageId><Version>{version}</Version></PropertyGroup></Project>
            """);
        // Standard output is redirected and read to the end before WaitForExit, so a full pipe
        // cannot block the pack process; the .nupkg lands directly in the feed folder.
        using var pack = Process.Start(new ProcessStartInfo("dotnet", ["pack", project, "-o", folder]) { RedirectStandardOutput = true })!;
        pack.StandardOutput.ReadToEnd();
        pack.WaitForExit();
        // The temporary project is removed only after pack has exited.
        Directory.Delete(project, true);
    }

    /// <summary>Names the source (none: offline) and drops the sources NugetPackageManager keeps for the process.</summary>
    public void Use(string? source)
    {
        // The feed is added right after <clear />; if the saved config has no <clear />, the text
        // is written back unchanged and no feed is named. The cached sources are cleared after the
        // write, so the next lookup reads the new config.
        File.WriteAllText(_config, source == null ? _offlineConfig : _offlineConfig.Replace("<clear />",
            $"<clear /><add key=\"feed\" value=\"{source}\" allowInsecureConnections=\"true\" />"));
        ((ConcurrentDictionary<string, bool>)typeof(NugetPackageManager)
            .GetField("GlobalSources", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
    }

    /// <summary>
    /// Reverts the config first, then stops the feed and deletes its folder with the packages and
    /// modules.json.
    /// </summary>
    public void Dispose()
    {
        Use(null);
        Feed.Dispose();
        Directory.Delete(Feed.Folder, true);
    }
}

/// <summary>
/// The collection shares one StudioCliFixture with the other test classes in it, so their runs do
/// not overlap; NugetFeed is built once for this class.
/// </summary>
[Collection(StudioCliCollection.Name)]
public class NugetTests : IClassFixture<NugetFeed>, IAsyncLifetime
{
    private readonly StudioCliFixture _cli;
    private readonly NugetFeed _feed;

    public NugetTests(StudioCliFixture cli, NugetFeed feed)
    {
        _cli = cli;
        _feed = feed;
    }

    /// <summary>
    /// xUnit calls this on a new instance before every test, so each test sees the module source
    /// "acme" pointing at modules.json; DisposeAsync removes it again.
    /// </summary>
    public Task InitializeAsync() => RunAsync("add-module-source", "-n", "acme", "-p", _feed.ModuleList);

    public Task DisposeAsync() => RunAsync("delete-module-source", "-n", "acme");

    [Fact]
    public async Task List_modules_and_get_source_fetch_from_the_module_list_and_the_feed()
    {
        await RunAsync("list-modules");
        // Module names are printed one per line with a "> " prefix, in the order of modules.json.
        Assert.Contains("> Acme.Blog" + Environment.NewLine + "> Acme.Forum", _cli.Output);

        var output = Path.Combine(_cli.Root, "blog-source");
        // Without -v, the latest source package, 1.1.0, is restored into the NuGet package cache
        // under the fixture's home.
        await RunAsync("get-source", "Acme.Blog", "-o", output);
        Assert.True(Directory.Exists(Path.Combine(_cli.Root, "home/.nuget/packages/acme.blog.sourcecode/1.1.0")));
        Assert.Equal(NugetFeed.BlogSource["Acme.Blog.abpmdl"], Read(output, "Acme.Blog.abpmdl"));
        // The csproj in BlogSource has no CopyLocalLockFileAssemblies, so the command itself adds
        // it; with -v, the AssemblyVersion follows the requested version.
        Assert.Contains("<CopyLocalLockFileAssemblies>true</CopyLocalLockFileAssemblies>", Read(output, "src/Acme.Blog.Domain/Acme.Blog.Domain.csproj"));

        await RunAsync("get-source", "Acme.Blog", "-o", output + "-1.0.0", "-v", "1.0.0");
        Assert.Contains("<AssemblyVersion>1.0.0</AssemblyVersion>", Read(output + "-1.0.0", "src/Acme.Blog.Domain/Acme.Blog.Domain.csproj"));
    }

    [Fact]
    public async Task Add_source_code_replaces_the_installed_module_with_its_source_in_the_solution()
    {
        // The shop imports Acme.Blog 1.0.0 and references its Acme.Blog.Domain package, which is
        // the state add-source-code replaces.
        var shop = CreateShop("1.0.0", """    <PackageReference Include="Acme.Blog.Domain" Version="1.0.0" />""" + "\n");

        await RunAsync("add-source-code", "Acme.Blog", "-t", Path.Combine(shop, "Acme.Shop.abpmdl"),
            "-s", Path.Combine(shop, "Acme.Shop.abpsln"), "--add-to-solution-file");

        Assert.True(File.Exists(Path.Combine(shop, "modules/Acme.Blog/src/Acme.Blog.Domain/BlogDomainModule.cs")));
        Assert.Contains("\"path\": \"modules/Acme.Blog/Acme.Blog.abpmdl\"", Read(shop, "Acme.Shop.abpmdl"));
        Assert.Contains("\"path\": \"modules/Acme.Blog/Acme.Blog.abpmdl\"", Read(shop, "Acme.Shop.abpsln"));
        // From src/Acme.Shop.Domain, two levels up reach the shop folder, so the reference path
        // starts with ../../; the .sln entry uses backslashes.
        Assert.Contains("""<ProjectReference Include="../../modules/Acme.Blog/src/Acme.Blog.Domain/Acme.Blog.Domain.csproj" />""",
            Read(shop, "src/Acme.Shop.Domain/Acme.Shop.Domain.csproj"));
        Assert.Contains(@"modules\Acme.Blog\src\Acme.Blog.Domain\Acme.Blog.Domain.csproj", Read(shop, "Acme.Shop.sln"));
    }

    [Fact]
    public async Task Install_module_and_install_local_module_reference_the_module_packages()
    {
        // No import at all, so install-module has to create it.
        var shop = CreateShop(null);
        await RunAsync("install-module", "Acme.Blog", "-t", Path.Combine(shop, "Acme.Shop.abpmdl"));

        // No -v: the latest installer on the feed, recorded in the import.
        Assert.Contains("\"version\": \"1.1.0\",\n      \"isInstalled\": true", Read(shop, "Acme.Shop.abpmdl").ReplaceLineEndings("\n"));
        Assert.Contains("""<PackageReference Include="Acme.Blog.Domain" Version="1.1.0" />""", Read(shop, "src/Acme.Shop.Domain/Acme.Shop.Domain.csproj"));
        Assert.Contains("typeof(BlogDomainModule)", Read(shop, "src/Acme.Shop.Domain/ShopDomainModule.cs"));

        // Over the existing import, the version installed is recorded.
        await RunAsync("install-module", "Acme.Blog", "-t", Path.Combine(shop, "Acme.Shop.abpmdl"), "-v", "1.0.0");
        Assert.Contains("\"version\": \"1.0.0\",\n      \"isInstalled\": true", Read(shop, "Acme.Shop.abpmdl").ReplaceLineEndings("\n"));

        // Into a non-layered app (a lone host project), the host references the module's packages.
        var app = CreateShop(null);
        // Overwriting the package role with host.mvc makes the shop's only package a host.
        Write(app, "src/Acme.Shop.Domain/Acme.Shop.Domain.abppkg", """{ "role": "host.mvc" }""");
        await RunAsync("install-module", "Acme.Blog", "-t", Path.Combine(app, "Acme.Shop.abpmdl"));
        Assert.Contains("""<PackageReference Include="Acme.Blog.Domain" Version="1.1.0" />""", Read(app, "src/Acme.Shop.Domain/Acme.Shop.Domain.csproj"));

        (shop, _) = await InstallLocalBlogAsync();
        Assert.Contains("\"path\": \"../local-blog/Acme.Blog.abpmdl\"", Read(shop, "Acme.Shop.abpmdl"));
        Assert.Contains("""<ProjectReference Include="../../../local-blog/src/Acme.Blog.Domain/Acme.Blog.Domain.csproj" />""",
            Read(shop, "src/Acme.Shop.Domain/Acme.Shop.Domain.csproj"));
    }

    /// <summary>A new shop with the Acme.Blog source in the folder local-blog installed by install-local-module.</summary>
    private async Task<(string Shop, string Module)> InstallLocalBlogAsync()
    {
        // The same folder is written on each call, so repeated calls overwrite the files.
        var local = Path.Combine(_cli.Root, "local-blog");
        foreach (var (name, text) in NugetFeed.BlogSource)
        {
            Write(local, name, text);
        }

        var shop = CreateShop(null);
        await RunAsync("install-local-module", Path.Combine(local, "Acme.Blog.abpmdl"), "-t", Path.Combine(shop, "Acme.Shop.abpmdl"));
        // Returns the new shop folder and the local module file that install-local-module was
        // given, which UninstallAsync later takes.
        return (shop, Path.Combine(local, "Acme.Blog.abpmdl"));
    }

    [Fact]
    public async Task Uninstalling_a_local_module_removes_its_references_and_marks_the_import_uninstalled()
    {
        var (shop, local) = await InstallLocalBlogAsync();
        // Another module of the Acme.Blog namespace stays listed, so its using must stay too.
        var moduleFile = "src/Acme.Shop.Domain/ShopDomainModule.cs";
        await _cli.Application.ServiceProvider.GetRequiredService<IAbpModuleFileManager>().AddDependencyAsync(Path.Combine(shop, moduleFile), "Acme.Blog.BlogSharedModule");
        // Uninstalls through ILocalModuleInstaller directly, given the shop's module file and the
        // local module file.
        await _cli.Application.ServiceProvider.GetRequiredService<ILocalModuleInstaller>().UninstallAsync(Path.Combine(shop, "Acme.Shop.abpmdl"), local);
        Assert.Contains("\"isInstalled\": false", Read(shop, "Acme.Shop.abpmdl"));
        Assert.DoesNotContain("Acme.Blog.Domain", Read(shop, "src/Acme.Shop.Domain/Acme.Shop.Domain.csproj"));
        Assert.DoesNotContain("typeof(BlogDomainModule)", Read(shop, moduleFile));
        Assert.Contains("using Acme.Blog;", Read(shop, moduleFile));
    }

    [Fact]
    public async Task Update_and_switch_to_preview_change_the_volo_package_versions_and_the_import_follows()
    {
        var project = "src/Acme.Shop.Domain/Acme.Shop.Domain.csproj";
        // The import is Volo.Blogging at 1.0.0, with one package the feed has and one it lacks.
        var shop = CreateShop("1.0.0", """    <PackageReference Include="Volo.Blogging.Domain" Version="1.0.0" />""" + "\n" +
                                       """    <PackageReference Include="Volo.Abp.Ddd.Domain" Version="9.0.0" />""" + "\n", "Volo.Blogging");

        // The newest stable version; a Volo. package the feed lacks is left as it is (and so is the abpsln version read from it).
        await RunAsync("update", "-sn", Path.Combine(shop, "Acme.Shop.abpmdl"), "-abpsln", Path.Combine(shop, "Acme.Shop.abpsln"));
        Assert.Contains("""<PackageReference Include="Volo.Blogging.Domain" Version="1.1.0" />""", Read(shop, project));
        Assert.Contains("\"version\": \"1.1.0\"", Read(shop, "Acme.Shop.abpmdl"));
        Assert.Contains("Volo.Abp.Ddd.Domain was not found in the package sources", _cli.Output);
        Assert.Contains("""<PackageReference Include="Volo.Abp.Ddd.Domain" Version="9.0.0" />""", Read(shop, project));
        Assert.Contains("\"AbpFramework\": \"9.0.0\"", Read(shop, "Acme.Shop.abpsln"));

        // Moves the feed package to the prerelease 1.2.0-rc.1, and the import follows.
        await RunAsync("switch-to-preview", "-d", shop);
        Assert.Contains("""<PackageReference Include="Volo.Blogging.Domain" Version="1.2.0-rc.1" />""", Read(shop, project));
        Assert.Contains("\"version\": \"1.2.0-rc.1\"", Read(shop, "Acme.Shop.abpmdl"));

        // A bare solution file name is looked for in the current folder.
        await _cli.RunInAsync(shop, "update", "-sn", "Acme.Shop.sln", "-v", "1.0.0", "-scvc", "-sevc");
        // -v 1.0.0 pins the version back down from the preview.
        Assert.Contains("\"version\": \"1.0.0\"", Read(shop, "Acme.Shop.abpmdl"));
    }

    [Fact]
    public async Task Check_extensions_and_the_version_check_fetch_from_the_feed_and_cli_remove_runs_dotnet_tool()
    {
        // The extension list is set before the first check and emptied in finally, so later tests
        // start with no extensions even if an assertion fails.
        _cli.SetExtensions("""{ "type": "NuGet", "name": "Acme.Studio.Extension", "version": "1.0.0" }""");
        try
        {
            await RunAsync("check-extensions");
            // The message is waited for rather than read from Output at once; the package lands in
            // the NuGet cache under its lowercase id.
            Assert.Contains("Extensions downloaded: Acme.Studio.Extension", await _cli.WaitForOutputAsync("Extensions downloaded"));
            Assert.True(Directory.Exists(Path.Combine(_cli.Root, "home/.nuget/packages/acme.studio.extension/1.0.0/lib/net9.0")));
            // A second check, with the package already present, reports nothing to download.
            await RunAsync("check-extensions");
            Assert.Contains("All extensions are up to date.", await _cli.WaitForOutputAsync("up to date"));
        }
        finally
        {
            _cli.SetExtensions("");
        }

        // The newer version comes from the Volo.Abp.Studio.Cli 2.0.0 tool packed into the feed.
        await RunAsync("cli", "check_version");
        Assert.Contains("A newer version of the ABP CLI is available: 2.0.0", _cli.Output);
        // cli remove runs through RunProgramAsync as a separate process, and its output shows the
        // dotnet tool command it runs.
        Assert.Contains("Running: dotnet tool uninstall Volo.Abp.Studio.Cli -g", await RunProgramAsync("cli", "remove"));
    }

    [Fact]
    public async Task Cli_update_installs_the_newest_cli_tool_from_the_feed_into_the_global_tools()
    {
        // A real dotnet tool update against the feed; the tool lands in the global tools store
        // under the fixture's home.
        var output = await RunProgramAsync("cli", "update");
        Assert.Contains("Running: dotnet tool update Volo.Abp.Studio.Cli -g", output);
        Assert.Contains("Tool 'volo.abp.studio.cli' (version '2.0.0') was successfully installed.", output);
        Assert.True(Directory.Exists(Path.Combine(_cli.Root, "home/.dotnet/tools/.store/volo.abp.studio.cli/2.0.0")));
    }

    [Fact]
    public async Task Unknown_module_and_a_version_the_feed_lacks_are_refused()
    {
        var output = Path.Combine(_cli.Root, "refused");
        // An unknown name prints the module list, which includes Acme.Forum from modules.json.
        await RunAsync("get-source", "Acme.Nope", "-o", output);
        Assert.Contains("No module was found with this name! Here is the list of available modules:", _cli.Output);
        Assert.Contains("> Acme.Forum", _cli.Output);

        // The module file is left as it was.
        var shop = CreateShop(null);
        // The module file's text before the failed install, compared exactly afterwards.
        var module = Read(shop, "Acme.Shop.abpmdl");
        await RunAsync("install-module", "Acme.Nope", "-t", Path.Combine(shop, "Acme.Shop.abpmdl"));
        Assert.Contains("AbpStudio:PackageNotFound", _cli.Output);
        Assert.Equal(module, Read(shop, "Acme.Shop.abpmdl"));

        // Directory.GetFiles throws when the folder is missing, so this assertion also requires
        // the output folder to exist at this point and to hold no file.
        await RunAsync("get-source", "Acme.Blog", "-o", output, "-v", "9.9.9");
        Assert.Contains("AbpStudio:DownloadingSourceCodeFailed", _cli.Output);
        Assert.Empty(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_feed_that_is_down_leaves_the_start_checks_with_their_warnings()
    {
        // A second feed is started over the same folder only to get an address, then disposed, so
        // the config names a source that nothing answers on.
        var down = NugetFeedStandIn.Start(_feed.Feed.Folder);
        var source = down.IndexUrl;
        down.Dispose();
        _feed.Use(source);
        try
        {
            // The CLI cache file is deleted so the run starts without it.
            File.Delete(Path.Combine(_cli.TempFolder, StudioCliCommand.CliCacheName));
            // Called through _cli.RunAsync with only -sevc, not through RunAsync, which would also
            // add -scvc.
            await _cli.RunAsync("list-module-sources", "-sevc");
            // The command still lists the sources; the two warnings come later and are waited for.
            Assert.Contains("Module Source List:", _cli.Output);
            Assert.Contains("CLI version check skipped", await _cli.WaitForOutputAsync("CLI version check skipped"));
            Assert.Contains("Failed to get global nuget source: " + source, await _cli.WaitForOutputAsync("Failed to get global nuget source"));
        }
        finally
        {
            // Restores the live feed even when an assertion fails, since the feed and the cached
            // sources are shared with the other tests in this class.
            _feed.Use(_feed.Feed.IndexUrl);
        }
    }

    /// <summary>
    /// Every in-process command gets -scvc and -sevc appended after its own arguments.
    /// </summary>
    private Task RunAsync(params string[] args) => _cli.RunAsync([.. args, "-scvc", "-sevc"]);

    /// <summary>
    /// Commands that end their process run in the built program (with the test's runtime files);
    /// stdout closes when the dotnet tool command it started has finished too.
    /// </summary>
    private static async Task<string> RunProgramAsync(params string[] args)
    {
        // Prefix of the test assembly's runtimeconfig.json and deps.json in the output folder;
        // with them, dotnet exec runs the CLI assembly with the test's dependency set.
        var tests = Path.Combine(AppContext.BaseDirectory, "StudioCli.Tests.");
        using var cli = Process.Start(new ProcessStartInfo("dotnet", ["exec", "--runtimeconfig", tests + "runtimeconfig.json", "--depsfile", tests + "deps.json",
            typeof(StudioCliService).Assembly.Location, .. args, "-scvc", "-sevc"])
        {
            RedirectStandardOutput = true
        })!;
        // Reads all output first, then waits for exit.
        var output = await cli.StandardOutput.ReadToEndAsync();
        await cli.WaitForExitAsync();
        return output;
    }

    /// <summary>A solution with module Acme.Shop: one domain package, its .sln, and the module (Acme.Blog) imported (installed) at the version.</summary>
    private string CreateShop(string? importVersion, string references = "", string import = "Acme.Blog")
    {
        // A unique folder per call, named from the first eight hex digits of a new GUID, so tests
        // never share a shop.
        var shop = Path.Combine(_cli.Root, "shop-" + Guid.NewGuid().ToString("N")[..8]);
        Write(shop, "Acme.Shop.abpsln", """{ "id": "1b0c4e4e-6f4a-4a43-9d2e-5c1c7f7f1a11", "modules": { "Acme.Shop": { "path": "Acme.Shop.abpmdl" } } }""");
        // With importVersion null, imports is an empty object; with "1.0.0" and the default import
        // it holds "Acme.Blog": { "version": "1.0.0", "isInstalled": true }. The $$ raw string
        // takes {{...}} for interpolation, so the JSON braces stay literal.
        Write(shop, "Acme.Shop.abpmdl", """{ "packages": { "Acme.Shop.Domain": { "path": "src/Acme.Shop.Domain/Acme.Shop.Domain.abppkg" } }, "imports": {""" +
                                        (importVersion == null ? "" : $$""" "{{import}}": { "version": "{{importVersion}}", "isInstalled": true } """) + "} }");
        Write(shop, "Acme.Shop.sln", "Microsoft Visual Studio Solution File, Format Version 12.00\nGlobal\nEndGlobal\n");
        Write(shop, "src/Acme.Shop.Domain/Acme.Shop.Domain.abppkg", """{ "role": "lib.domain" }""");
        Write(shop, "src/Acme.Shop.Domain/Acme.Shop.Domain.csproj", NugetFeed.Csproj(references));
        // The module class starts with no dependencies, so any typeof(...) found later was added
        // by a command.
        Write(shop, "src/Acme.Shop.Domain/ShopDomainModule.cs", "using Volo.Abp.Modularity;\n\nnamespace Acme.Shop;\n\npublic class ShopDomainModule : AbpModule\n{\n}\n");
        return shop;
    }

    private static string Read(string folder, string file) => File.ReadAllText(Path.Combine(folder, file));

    private static void Write(string folder, string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
        // Parent folders are created first; the text is written as UTF-8 without a byte order
        // mark, so each file starts with its text.
        File.WriteAllText(Path.Combine(folder, file), text, new UTF8Encoding(false));
    }
}
