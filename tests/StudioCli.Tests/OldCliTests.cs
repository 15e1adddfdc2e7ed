using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Bundling;
using Volo.Abp.Studio;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modifying.Upgrading.Availability;
using Xunit;

namespace StudioCli.Tests;

[Collection(StudioCliCollection.Name)]
public class OldCliTests
{
    private const UnixFileMode Executable = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private readonly StudioCliFixture _cli;

    public OldCliTests(StudioCliFixture cli)
    {
        _cli = cli;
        PlaceLauncher("8.3.0");
    }

    /// <summary>The stand-in launcher and old CLI where the installer leaves them, with its version marker.</summary>
    private static void PlaceLauncher(string version, [CallerFilePath] string testFile = "")
    {
        var standIn = Path.Combine(Path.GetDirectoryName(testFile)!, "..", "..", "stubs", "tools", "abp-old");
        var lines = File.ReadAllLines(standIn).ToList();
        lines.Insert(1, "# version " + version);
        var launcher = Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old");
        var oldCli = Path.Combine(Directory.CreateDirectory(Path.Combine(AbpStudioPaths.OldCliRoot, version)).FullName, "abp");
        File.WriteAllLines(launcher, lines);
        File.Copy(standIn, oldCli, true);
        File.SetUnixFileMode(launcher, Executable);
        File.SetUnixFileMode(oldCli, Executable);
    }

    [Fact]
    public async Task Commands_ending_in_old_run_the_old_cli()
    {
        await _cli.RunAsync("new", "Acme", "-t", "Microservice", "--old");
        Assert.Contains("old CLI stand-in: new Acme -t microservice-pro", await _cli.WaitForOutputAsync("old CLI stand-in"));

        // Any line on stderr marks the run failed.
        Environment.SetEnvironmentVariable("STUB_TOOLS_FAIL", "abp-old");
        try
        {
            await _cli.RunAsync("new", "Acme", "--old");
            Assert.Contains("old CLI stand-in failed", await _cli.WaitForOutputAsync("stand-in failed"));
            Assert.Equal(-1, Environment.ExitCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_TOOLS_FAIL", null);
            Environment.ExitCode = 0;
        }

        // "--old" alone is parsed as usual and shows the help.
        await _cli.RunAsync("--old");
        Assert.Contains("Command List", _cli.Output);
        Assert.DoesNotContain("old CLI stand-in", _cli.Output);
    }

    [Fact]
    public async Task Bundle_runs_the_old_cli_of_the_projects_version()
    {
        var project = Directory.CreateDirectory(Path.Combine(_cli.Root, "My Projects", "Acme.Blazor")).FullName;
        await File.WriteAllTextAsync(Path.Combine(project, "Acme.Blazor.csproj"),
            """<Project><ItemGroup><PackageReference Include="Volo.Abp.AspNetCore.Components.WebAssembly" Version="8.3.0" /></ItemGroup></Project>""");

        // The installed version matches, so nothing is installed; only -f and -t are passed on.
        await _cli.RunAsync("bundle", "-wd", project, "-f", "-t", "webassembly", "-x", "y");
        var output = await _cli.WaitForOutputAsync("old CLI stand-in");
        Assert.Contains($"old CLI stand-in: bundle --working-directory {project} -f -t webassembly\n", output);
        Assert.Contains($"argument: {project}\n", output);

        // Without -v, a folder without a project file gives no version.
        await Assert.ThrowsAsync<BundlingException>(() => _cli.RunAsync("bundle", "-wd", Path.GetDirectoryName(project)!));
    }

    [Fact]
    public async Task Install_old_cli_fails_with_the_installers_message_when_the_tool_is_not_served()
    {
        // The installer adds the maker's feed itself: the child `dotnet tool install` reads the fixture
        // home's NuGet.Config, whose proxy is a closed loopback port, so that feed is never reached.
        await _cli.RunAsync("install-old-cli", "-v", "9.0.0");

        var output = await _cli.WaitForOutputAsync("AbpStudioException");
        Assert.Contains("Installing/Updating old CLI...", output);
        Assert.Contains("AbpStudioException", output);
        Assert.Contains("myget.org", output);
        Assert.False(Directory.Exists(Path.Combine(AbpStudioPaths.OldCliRoot, "9.0.0")));
        Assert.Contains("# version 8.3.0", await File.ReadAllTextAsync(Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old")));
    }

    [Fact]
    public async Task Upgrade_is_refused_by_the_licence_check_and_has_no_upgrader()
    {
        const string licenceMessage = "This option is available for Personal license type and higher.";
        await _cli.RunAsync("upgrade", "-t", "app");
        Assert.Contains(licenceMessage, _cli.Output);

        // The licence check comes before the template check.
        await _cli.RunAsync("upgrade");
        Assert.Contains(licenceMessage, _cli.Output);
        Assert.DoesNotContain("Template type", _cli.Output);

        // Behind the check: no availability checker and no upgrader for the template.
        var services = _cli.Application.ServiceProvider;
        Assert.Null(services.GetRequiredService<SolutionUpgradeAvailabilityFactory>().Create(services, "app"));
        Assert.Null(services.GetRequiredService<SolutionUpgraderFactory>().Create(services, "app"));
    }

    [Fact]
    public async Task Login_writes_the_access_token_and_the_next_start_stays_community()
    {
        await _cli.RunAsync("login", "alice", "-p", "secret");
        Assert.Contains("Successfully logged in as 'alice'", _cli.Output);
        Assert.True(File.Exists(CliPaths.AccessToken));

        // The token is newer than the cached licence answer, so the refusing licence service is asked again.
        await _cli.RunAsync("list-module-sources");
        Assert.True(File.GetLastWriteTime(Path.Combine(_cli.TempFolder, "studio.tmp")) >= File.GetLastWriteTime(CliPaths.AccessToken));
        Assert.Equal(StudioLicenseType.CommunityEdition, StudioModelHandler.LicenseType);
        File.Delete(CliPaths.AccessToken);
    }
}
