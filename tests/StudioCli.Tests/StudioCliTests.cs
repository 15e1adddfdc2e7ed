/*
 * Runs the CLI's top-level commands through the shared fixture and checks their console output and
 * the files they leave. It covers the start screen with its offline version and extension checks,
 * the licence check, prompt and batch modes, cli version and clear_cache, template listing and the
 * module source list. All tests share one application, home folder and module source file. So the
 * tests delete what they add, such as the access token, the extension entry and the module sources
 * they create.
 */
using Volo.Abp.Cli;
using Volo.Abp.Studio;
using Volo.Abp.Studio.Cli.Commands;
using Volo.Abp.Studio.Licensing;
using Xunit;

namespace StudioCli.Tests;

[Collection(StudioCliCollection.Name)]
public class StudioCliTests
{
    private readonly StudioCliFixture _cli;

    public StudioCliTests(StudioCliFixture cli)
    {
        _cli = cli;
    }

    [Fact]
    public async Task Start_prints_the_commands_and_survives_the_offline_start_checks()
    {
        // The version check runs once a day: without its stamp it runs now and fails offline, and so
        // does the download of an extension that no feed has.
        File.Delete(Path.Combine(_cli.TempFolder, StudioCliCommand.CliCacheName));
        // No feed has this extension, so the start-up extension download fails.
        _cli.SetExtensions("""{ "type": "NuGet", "name": "Acme.Missing.Extension", "version": "1.0.0" }""");

        await _cli.RunAsync();
        // The list is emptied straight after the run so later starts find no extension to fetch.
        _cli.SetExtensions("");
        // The skip messages are logged from another thread, so they are waited for.
        var output = await _cli.WaitForOutputAsync("CLI version check skipped");
        Assert.Contains("Extensions check skipped", output);
        Assert.Contains("ABP Studio CLI", output);
        Assert.Contains("list-module-sources", output);

        await _cli.RunAsync("help");
        Assert.Contains("add-module-source", _cli.Output);

        await _cli.RunAsync("no-such-command");
        Assert.Contains("Unknown command: 'no-such-command'", _cli.Output);
    }

    [Fact]
    public async Task Licence_check_runs_on_every_start_and_leaves_the_community_edition()
    {
        Directory.CreateDirectory(CliPaths.Root);
        // A token file makes the start-up licence check ask the licence service.
        await File.WriteAllTextAsync(CliPaths.AccessToken, "token");
        var licenceCache = Path.Combine(_cli.TempFolder, "studio.tmp");
        File.Delete(licenceCache);

        await _cli.RunAsync("list-module-sources");

        // The refusing licence service was asked (its answer is cached) and granted nothing.
        Assert.True(File.Exists(licenceCache));
        // StudioModelHandler keeps static state, which the check leaves at the community edition
        // with no key.
        Assert.Null(StudioModelHandler.DeveloperApiKey);
        Assert.Equal(StudioLicenseType.CommunityEdition, StudioModelHandler.LicenseType);
        File.Delete(CliPaths.AccessToken);
    }

    [Fact]
    public async Task Prompt_and_batch_run_commands_one_by_one()
    {
        // Each input line is one prompt command; exit ends the prompt.
        Console.SetIn(new StringReader("cli version\nlist-module-sources\nexit\n"));
        await _cli.RunAsync("prompt");
        Assert.Contains("Module Source List:", _cli.Output);
        Assert.Contains("1.0.0", _cli.Output);

        var batchFile = Path.Combine(_cli.Root, "commands.txt");
        // The comment line, the blank line and the trailing # text are skipped, so the source path
        // is just /b.
        await File.WriteAllTextAsync(batchFile, "# comment\n\nadd-module-source -n batch -p /b # trailing\nlist-module-sources\n");
        await _cli.RunAsync("batch", batchFile);
        Assert.Contains("Name: batch - Path: /b", _cli.Output);
        // The source is removed so that later listings in other tests do not show it.
        await _cli.RunAsync("delete-module-source", "-n", "batch");

        // Missing required argument: the usage error is printed, not thrown.
        await _cli.RunAsync("batch");
        Assert.Contains("Must provide a file name/path", _cli.Output);

        // A usage text with brackets is printed as it is.
        await _cli.RunAsync("install-module");
        Assert.Contains("abp install-module <module-name> [options]", _cli.Output);

        // Input that ends without "exit" ends the prompt, also after a usage error there.
        Console.SetIn(new StringReader("install-module\n"));
        // WaitAsync bounds the run, so a prompt that does not stop at the end of input fails
        // instead of hanging.
        await _cli.RunAsync("prompt").WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("Module name is missing!", _cli.Output);
    }

    [Fact]
    public async Task Cli_version_and_clear_cache()
    {
        await _cli.RunAsync("cli", "version");
        Assert.Contains("1.0.0", _cli.Output);

        var cache = Path.Combine(_cli.TempFolder, StudioCliCommand.CliCacheName);
        // Writes a time stamp as the cache file, so clear_cache has a file to delete.
        await File.WriteAllTextAsync(cache, DateTime.Now.ToString());
        await _cli.RunAsync("cli", "clear_cache");
        Assert.False(File.Exists(cache));
        Assert.Contains("Cache cleared.", _cli.Output);
    }

    [Fact]
    public async Task List_templates_shows_solution_and_module_templates()
    {
        await _cli.RunAsync("list-templates");
        var output = await _cli.WaitForOutputAsync("empty:empty");

        Assert.Contains("Solution Templates", output);
        Assert.Contains("Module Templates", output);
        // With (?m), ^ matches at every line start, so empty must begin a line of the listing.
        Assert.Matches(@"(?m)^empty\s", output);
    }

    [Fact]
    public async Task Module_sources_are_kept_in_the_source_list_file()
    {
        await _cli.RunAsync("add-module-source", "-n", "local", "-p", "/srv/modules.json");
        Assert.Contains("local", await File.ReadAllTextAsync(AbpStudioPaths.AbpModuleStores));

        // Adding the same name again is refused and the file keeps one entry.
        await _cli.RunAsync("add-module-source", "--name", "local", "--path", "/other.json");
        // The refusal is logged, so its text is waited for.
        Assert.Contains("ModuleStoreAlreadyExist", await _cli.WaitForOutputAsync("ModuleStoreAlreadyExist"));

        await _cli.RunAsync("list-module-sources");
        Assert.Contains("Name: local - Path: /srv/modules.json", _cli.Output);
        // The first path is kept, and the second one never reaches the list.
        Assert.DoesNotContain("/other.json", _cli.Output);

        await _cli.RunAsync("delete-module-source", "-n", "local");
        await _cli.RunAsync("list-module-sources");
        Assert.DoesNotContain("Name: local", _cli.Output);
    }
}
