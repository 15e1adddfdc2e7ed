/*
 * Drives the new, new-module and init-solution commands through the shared fixture. It checks the
 * JSON files they write (.abpsln, .abpmdl, .abppkg and run profiles) with Newtonsoft JObject and
 * JSON-path queries. Each test works in folders from NewFolder, so no two tests see the same
 * solution; the creation history file is shared, so it is only searched. Refusals are checked in
 * the console text, and logged ones are awaited with WaitForOutputAsync. The last two tests call
 * the file managers and the run profile loader from the container directly.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.Studio;
using Volo.Abp.Studio.RunProfiles;
using Volo.Abp.Studio.Solutions;
using Xunit;

namespace StudioCli.Tests;

/// <summary>new, new-module and init-solution, each in a folder of its own.</summary>
[Collection(StudioCliCollection.Name)]
public class SolutionTests
{
    private readonly StudioCliFixture _cli;

    public SolutionTests(StudioCliFixture cli)
    {
        _cli = cli;
    }

    /// <summary>
    /// Each call makes a new, uniquely named temp folder.
    /// </summary>
    private string NewFolder() => Directory.CreateTempSubdirectory("sln-").FullName;

    /// <summary>
    /// File.ReadAllText throws on a missing file, so each Json call also asserts that the file was
    /// written.
    /// </summary>
    private static JObject Json(string path) => JObject.Parse(File.ReadAllText(path));

    [Fact]
    public async Task New_writes_the_solution_file_and_records_the_creation()
    {
        var dir = NewFolder();
        await _cli.RunAsync("new", "Acme.Shop", "-o", dir);

        var solution = Json(Path.Combine(dir, "Acme.Shop.abpsln"));
        // The id is new on every run, so only its format is checked.
        Assert.True(Guid.TryParse(solution["id"]!.ToString(), out _));
        Assert.Equal("empty", solution["template"]!.ToString());
        Assert.Equal("^/metrics$", solution.SelectToken("options.httpRequests.ignoredUrls[0]")!.ToString());

        // The history file collects entries from every test of the run, so the entry is found by
        // its output folder, not its position.
        var history = Json(AbpStudioPaths.SolutionCreationHistoryFile)["solutions"]!.Children<JProperty>();
        Assert.Contains(history, h => h.Value["config"]!["outputFolder"]!.ToString() == dir
                                      && h.Value["config"]!["templateName"]!.ToString() == "empty");
    }

    [Fact]
    public async Task New_module_is_written_and_listed_in_the_solution_or_in_a_new_one()
    {
        var dir = NewFolder();
        await _cli.RunAsync("new", "Acme.Shop", "-o", dir);
        await _cli.RunAsync("new-module", "Acme.Shop.Catalog", "-o", dir);

        Assert.NotNull(Json(Path.Combine(dir, "Acme.Shop.Catalog.abpmdl"))["packages"]);
        Assert.StartsWith("Microsoft Visual Studio Solution File", File.ReadAllText(Path.Combine(dir, "Acme.Shop.Catalog.sln")));
        Assert.Contains("**/.abpstudio/", File.ReadAllText(Path.Combine(dir, ".gitignore")));
        Assert.Equal("Acme.Shop.Catalog.abpmdl",
            Json(Path.Combine(dir, "Acme.Shop.abpsln")).SelectToken("modules['Acme.Shop.Catalog'].path")!.ToString());
        // The module goes into a subfolder with a space in its name, yet it is listed in the
        // parent's solution. Its path there is relative to the solution's folder and uses forward
        // slashes.
        await _cli.RunAsync("new-module", "Acme.Shop.Blog", "-o", Directory.CreateDirectory(Path.Combine(dir, "My Modules")).FullName);
        Assert.Equal("My Modules/Acme.Shop.Blog.abpmdl",
            Json(Path.Combine(dir, "Acme.Shop.abpsln")).SelectToken("modules['Acme.Shop.Blog'].path")!.ToString());

        // Outside any solution, one named after the module is created first.
        var outside = NewFolder();
        // No .abpsln exists in this folder, so the solution file named after the module is
        // expected next to it.
        await _cli.RunAsync("new-module", "Acme.Blog", "-o", outside);
        Assert.Equal("Acme.Blog.abpmdl",
            Json(Path.Combine(outside, "Acme.Blog.abpsln")).SelectToken("modules['Acme.Blog'].path")!.ToString());
    }

    [Fact]
    public async Task New_module_refuses_a_duplicate_and_an_invalid_name()
    {
        var dir = NewFolder();
        await _cli.RunAsync("new", "Acme.Shop", "-o", dir);
        await _cli.RunAsync("new-module", "Acme.Shop.Catalog", "-o", dir);

        await _cli.RunAsync("new-module", "Acme.Shop.Catalog", "-o", dir);
        // The refusal is written through the logger, so its text is waited for.
        Assert.Contains("AbpStudio:ModuleAlreadyExists", await _cli.WaitForOutputAsync("ModuleAlreadyExists"));

        // The same name elsewhere is refused by the solution.
        var other = Directory.CreateDirectory(Path.Combine(dir, "other")).FullName;
        await _cli.RunAsync("new-module", "Acme.Shop.Catalog", "-o", other);
        Assert.Contains("ModuleAlreadyExistsInTheSolution", await _cli.WaitForOutputAsync("ModuleAlreadyExistsInTheSolution"));
        // After both refusals the solution still lists exactly one module.
        Assert.Single(Json(Path.Combine(dir, "Acme.Shop.abpsln"))["modules"]!);

        // An invalid name is refused with a message and leaves no file starting with 1Bad behind.
        await _cli.RunAsync("new-module", "1Bad-Name", "-o", dir);
        Assert.Contains("is not a valid project name", _cli.Output);
        Assert.Empty(Directory.GetFiles(dir, "1Bad*"));
    }

    [Fact]
    public async Task Init_solution_initialises_a_dotnet_solution_and_runs_again()
    {
        var dir = NewFolder();
        // A Web SDK project sits in a folder whose name differs from the project's and contains a
        // space; a plain SDK project sits in a folder of its own name.
        foreach (var (folder, name, sdk) in new[] { ("Crm Web", "Acme.Crm.Web", "Microsoft.NET.Sdk.Web"), ("Acme.Crm.Domain", "Acme.Crm.Domain", "Microsoft.NET.Sdk") })
        {
            Directory.CreateDirectory(Path.Combine(dir, "src", folder));
            File.WriteAllText(Path.Combine(dir, "src", folder, name + ".csproj"), $"<Project Sdk=\"{sdk}\"></Project>");
        }

        // An empty angular folder is enough for the run profile to gain an Angular application.
        Directory.CreateDirectory(Path.Combine(dir, "angular"));

        // The .sln holds only the two Project entries, with backslash paths relative to the
        // solution.
        File.WriteAllText(Path.Combine(dir, "Acme.Crm.sln"),
            "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Acme.Crm.Web\", \"src\\Crm Web\\Acme.Crm.Web.csproj\", \"{6C96CB70-4B59-4542-9B6C-67A40E02F404}\"\nEndProject\n" +
            "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Acme.Crm.Domain\", \"src\\Acme.Crm.Domain\\Acme.Crm.Domain.csproj\", \"{6933E431-400D-495B-A8F8-E3DF737F65F4}\"\nEndProject\n");

        await _cli.RunAsync("init-solution", "-d", dir);
        var solutionPath = Path.Combine(dir, "Acme.Crm.abpsln");
        // The id from the first run is kept so the second run can be checked to preserve it.
        var id = Json(solutionPath)["id"]!.ToString();

        // A second run keeps the files and adds nothing twice.
        await _cli.RunAsync("init-solution", "-d", dir);
        Assert.Contains("is initialized", await _cli.WaitForOutputAsync("is initialized"));

        var solution = Json(solutionPath);
        Assert.Equal(id, solution["id"]!.ToString());
        // Assert.Single shows the second run added no second module.
        Assert.Equal("Acme.Crm.abpmdl", Assert.Single(solution["modules"]!.Children<JProperty>()).Value["path"]!.ToString());
        Assert.Equal("etc/abp-studio/run-profiles/Default.abprun.json", solution.SelectToken("runProfiles.Default.path")!.ToString());

        var packages = Json(Path.Combine(dir, "Acme.Crm.abpmdl"))["packages"]!;
        Assert.Equal("src/Acme.Crm.Domain/Acme.Crm.Domain.abppkg", packages["Acme.Crm.Domain"]!["path"]!.ToString());
        // The Web SDK project is given the host.mvc role.
        Assert.Equal("host.mvc", Json(Path.Combine(dir, "src", "Crm Web", "Acme.Crm.Web.abppkg"))["role"]!.ToString());

        // The host project and the Angular app, in its own folder, are run by the profile.
        var applications = Json(Path.Combine(dir, "etc", "abp-studio", "run-profiles", "Default.abprun.json"))["applications"]!;
        Assert.Equal(2, applications.Count());
        // The profile sits three folders below the solution, so the project path climbs back with
        // ../../../.
        Assert.Equal("../../../src/Crm Web/Acme.Crm.Web.csproj", applications["Acme.Crm.Web"]!["path"]!.ToString());
        Assert.Equal("Angular", applications["Angular"]!["folder"]!.ToString());
    }

    [Fact]
    public async Task Init_solution_refuses_a_folder_without_a_sln()
    {
        var dir = NewFolder();
        await _cli.RunAsync("init-solution", "-d", dir);

        Assert.Contains("AbpStudio:SolutionNotSpecified", await _cli.WaitForOutputAsync("SolutionNotSpecified"));
        // A refused run writes no file at all into the folder.
        Assert.Empty(Directory.GetFiles(dir));
    }

    /// <summary>
    /// Resolves a service from the fixture's application container.
    /// </summary>
    private T Get<T>() where T : notnull => _cli.Application.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Folder_moves_drop_only_the_leading_parent_and_an_empty_target_clears_only_the_folder_moved()
    {
        var solution = Path.Combine(NewFolder(), "A.abpsln");
        var profile = Path.Combine(NewFolder(), "A.abprun.json");
        File.WriteAllText(solution, """{ "folders": { "items": { "Modules": { "items": { "SharedModules": {} } }, "x": {} } }, "modules": { "M": { "path": "M.abpmdl", "folder": "Modules/SharedModules" } } }""");
        File.WriteAllText(profile, """{ "folders": { "items": { "Services": { "items": { "IdentityServices": {} } }, "x": {} } }, "applications": { "I": { "folder": "Services/IdentityServices" }, "A": { "folder": "a" }, "B": { "folder": "b" } } }""");

        // Moving Modules/SharedModules into x keeps only its last segment, giving x/SharedModules,
        // and the run profile move below does the same for IdentityServices.
        await Get<SolutionFileManager>().MoveFolderAsync(solution, "Modules/SharedModules", "x");
        await Get<RunProfileFileManager>().MoveFolderAsync(profile, "Services/IdentityServices", "x");
        // Moving applications from folder a to an empty target affects only A; B keeps folder b.
        await Get<RunProfileFileManager>().MoveApplicationsToFolderAsync(profile, "a", "");

        Assert.Equal("x/SharedModules", Json(solution).SelectToken("modules.M.folder")!.ToString());
        // A's folder property is removed, and the null-conditional access turns that missing value
        // into null.
        Assert.Equal(["x/IdentityServices", null, "b"], Json(profile)["applications"]!.Children<JProperty>().Select(a => a.Value["folder"]?.ToString()));
    }

    [Fact]
    public async Task Run_profile_loading_detects_a_maui_project()
    {
        var profile = Path.Combine(NewFolder(), "A.abprun.json");
        // The project file gives only Android and iOS target frameworks, and the loader is
        // expected to read that as a MAUI project.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(profile)!, "App.csproj"), "<Project><PropertyGroup><TargetFrameworks>net9.0-android;net9.0-ios</TargetFrameworks></PropertyGroup></Project>");
        File.WriteAllText(profile, """{ "applications": { "App": { "type": "dotnet-project", "path": "App.csproj" } } }""");

        Assert.True((await Get<RunProfileInfoLoader>().LoadAsync(profile)).Applications["App"].IsMauiProject);
    }
}
