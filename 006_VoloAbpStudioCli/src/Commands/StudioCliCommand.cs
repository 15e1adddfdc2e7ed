/*
 * Handles the `abp cli` subcommands. ExecuteAsync normalizes the target and dispatches on it: run
 * `abp` bare, update or uninstall the global dotnet tool, print the current version, check for a
 * newer one, or delete the cache file in the temp folder. Updating builds a `dotnet tool update`
 * command line. For --preview, the version in that command comes from the package feed, and for
 * --version it comes straight from the option. A target that matches no case does nothing and
 * reports no error.
 */
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Spectre.Console;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Commands.Services;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Cli.Version;
using Volo.Abp.Studio.Cli.Version;
using CliCommands = Volo.Abp.Cli.Commands;

namespace Volo.Abp.Studio.Cli.Commands;

public class StudioCliCommand : StudioConsoleCommandBase
{
    /// <summary>
    /// File name of the cache in the system temp folder; ClearCache deletes this file.
    /// </summary>
    public const string CliCacheName = "studio-cli-cache.tmp";

    protected const string CliPackageName = "Volo.Abp.Studio.Cli";

    /// <summary>
    /// Starts as NullLogger, so messages are discarded unless a logger is assigned to this
    /// property. The methods here write to this property, not to the base class's Logger.
    /// </summary>
    public ILogger<CliCommands.CliCommand> Logger { get; set; }

    protected ICmdHelper CmdHelper { get; }

    protected PackageVersionCheckerService PackageVersionCheckerService { get; }

    protected AbpNuGetIndexUrlService NuGetIndexUrlService { get; }

    protected StudioCliVersionService CliVersionService { get; }

    public StudioCliCommand(
        ICmdHelper cmdHelper,
        PackageVersionCheckerService packageVersionCheckerService,
        AbpNuGetIndexUrlService nuGetIndexUrlService,
        StudioCliVersionService cliVersionService)
    {
        CmdHelper = cmdHelper;
        PackageVersionCheckerService = packageVersionCheckerService;
        NuGetIndexUrlService = nuGetIndexUrlService;
        CliVersionService = cliVersionService;

        Logger = NullLogger<CliCommands.CliCommand>.Instance;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var target = NamespaceHelper.NormalizeNamespace(commandLineArgs.Target);
        // Preview is a presence flag: either -p or --preview turns it on, with no value needed.
        var preview = commandLineArgs.Options.ContainsKey("p") ||
                      commandLineArgs.Options.ContainsKey("preview");
        var version = commandLineArgs.Options.GetOrNull("v", "version");

        switch (target)
        {
            case null:
            case "":
                // With no target, the bare `abp` command is run.
                CmdHelper.RunCmd("abp");
                break;
            case "update":
                await UpdateCliAsync(version, preview);
                break;
            case "remove":
                RemoveCli();
                break;
            case "version":
                await CliVersionAsync();
                break;
            case "check_version":
                await CliVersionService.CheckNewVersionAsync(null, true);
                break;
            case "clear_cache":
                ClearCache();
                break;
        }
    }

    /// <summary>
    /// The log message gives version precedence over preview, but the command built below checks
    /// preview first. With both options set, the log mentions the version while the command uses
    /// the preview lookup.
    /// </summary>
    protected virtual async Task UpdateCliAsync(string? version = null, bool preview = false)
    {
        var message = "Updating ABP CLI ";

        if (version != null)
        {
            message += "to the " + version + "... ";
        }
        else if (preview)
        {
            message += "to the latest preview version...";
        }
        else
        {
            message += "...";
        }

        Logger.LogInformation(message);

        try
        {
            var versionOption = string.Empty;

            if (preview)
            {
                // If the newest package is not a prerelease, versionOption stays empty and the
                // command updates to the latest available version without pinning one.
                var latestPreviewVersion = await GetLatestPreviewVersion();
                if (latestPreviewVersion != null)
                {
                    versionOption = " --version " + latestPreviewVersion;
                    Logger.LogInformation("Latest preview version is {Version}", latestPreviewVersion);
                }
            }
            else if (version != null)
            {
                versionOption = " --version " + version;
            }

            // For `abp cli update --version 4.2.2` this runs "dotnet tool update
            // Volo.Abp.Studio.Cli --version 4.2.2 -g". Any exception raised here or during the
            // preview lookup is logged, and the manual command is shown.
            CmdHelper.RunCmdAndExit(
                "dotnet tool update " + CliPackageName + versionOption + " -g",
                null,
                2
            );
        }
        catch (System.Exception ex)
        {
            Logger.LogError("Couldn't update ABP CLI. {Message}", ex.Message);
            ShowCliManualUpdateCommand();
        }
    }

    protected virtual async Task<string?> GetLatestPreviewVersion()
    {
        var latestVersion = await PackageVersionCheckerService.GetLatestVersionOrNullAsync(CliPackageName, false, true);

        // Returns a version string only when the newest version found is a prerelease, and null
        // otherwise.
        return latestVersion.Version.IsPrerelease ? latestVersion.Version.ToString() : null;
    }

    protected virtual void ShowCliManualUpdateCommand()
    {
        Logger.LogError("You can also run the following command to update ABP CLI");
        Logger.LogError("dotnet tool update -g " + CliPackageName);
    }

    /// <summary>
    /// Uninstalls the global tool package with the same RunCmdAndExit arguments that the update
    /// uses.
    /// </summary>
    protected virtual void RemoveCli()
    {
        Logger.LogInformation("Removing CLI...");
        CmdHelper.RunCmdAndExit(
            "dotnet tool uninstall " + CliPackageName + " -g",
            null,
            2
        );
    }

    protected virtual async Task CliVersionAsync()
    {
        System.Console.WriteLine(await CliVersionService.GetCurrentVersionAsync());
    }

    protected virtual void ClearCache()
    {
        // Goes through the injected IFileSystem, so the deletion targets whatever file system
        // implementation is assigned. The path is the temp folder combined with CliCacheName.
        FileSystem.File.Delete(FileSystem.Path.Combine(FileSystem.Path.GetTempPath(), CliCacheName));
        AnsiConsole.MarkupLine("[bold white]:check_mark_button: Cache cleared.[/]");
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();

        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp cli [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("update                                 (update ABP CLI to the latest)");
        sb.AppendLine("remove                                 (uninstall ABP CLI)");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp cli update");
        sb.AppendLine("  abp cli update --preview");
        sb.AppendLine("  abp cli update --version 4.2.2");
        sb.AppendLine("  abp cli remove");
        sb.AppendLine("  abp cli version");
        sb.AppendLine("");

        return sb.ToString();
    }

    public new static string GetShortDescription()
    {
        return "Update or remove ABP CLI. See https://abp.io/docs/latest/cli";
    }
}
