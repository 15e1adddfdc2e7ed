/*
 * Downloads the source code of a named module into a folder. ExecuteAsync requires a module name,
 * reads the version, the output folder and the preview flag, then asks the module info provider
 * for that module. An unknown module prints the available module names and returns without
 * downloading. Otherwise the source is downloaded. If --abp-path or --volo-path is given,
 * references in the downloaded code are then converted to point at those local repository paths.
 * GetOutputFolder resolves and creates the output folder and is called again by the conversion
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.ProjectModification;
using Volo.Abp.Studio.Modules.Installing;

namespace Volo.Abp.Studio.Cli.Commands;

public class StudioGetSourceCommand : StudioConsoleCommandBase
{
    protected ISourceCodeDownloader SourceCodeDownloader { get; }

    protected IModuleInfoProvider ModuleInfoProvider { get; }

    protected LocalReferenceConverter LocalReferenceConverter { get; }

    public StudioGetSourceCommand(
        ISourceCodeDownloader sourceCodeDownloader,
        IModuleInfoProvider moduleInfoProvider,
        LocalReferenceConverter localReferenceConverter)
    {
        SourceCodeDownloader = sourceCodeDownloader;
        ModuleInfoProvider = moduleInfoProvider;
        LocalReferenceConverter = localReferenceConverter;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // A missing module name is a usage error, and the exception message includes the full
        // usage text.
        if (commandLineArgs.Target == null)
        {
            throw new CliUsageException("Module name is missing!" + Environment.NewLine + Environment.NewLine +
                                        GetUsageInfo());
        }

        var moduleName = commandLineArgs.Target;
        var version = commandLineArgs.Options.GetOrNull(
            "v",
            "version"
        );
        var outputFolder = GetOutputFolder(commandLineArgs);
        // Only the long --preview form is checked here; it has no short alias.
        var includeNightly = commandLineArgs.Options.ContainsKey("preview");

        Logger.LogInformation("Downloading source code of {ModuleName} ({Version})", moduleName,
            version != null ? ("v" + version) : "Latest");
        Logger.LogInformation("Output folder: {Output}", outputFolder);

        try
        {
            // The result is discarded. The call only serves to check that the module exists before
            // anything is downloaded.
            await ModuleInfoProvider.GetAsync(moduleName);
        }
        catch (AbpStudioException abpStudioException) when (abpStudioException.Code ==
                                                            "AbpStudio:RemoteModuleNotFound")
        {
            AnsiConsole.MarkupLine("[red]No module was found with this name! Here is the list of available modules:[/]");
            foreach (var module in await ModuleInfoProvider.GetModuleListAsync())
            {
                AnsiConsole.MarkupLine("> " + module.Name);
            }

            // Returns normally after listing modules, so an unknown module name does not raise an
            // error.
            return;
        }

        await SourceCodeDownloader.DownloadSourceCodeAsync(
            moduleName,
            outputFolder,
            version,
            includeNightly
        );

        // Runs after the download because the conversion rewrites the files that were just written
        // to the output folder.
        await CheckLocalRepositoryPath(commandLineArgs);

        Logger.LogInformation(
            "'{ModuleName}' has been successfully downloaded to '{OutputFolder}'",
            moduleName,
            outputFolder
        );
    }

    /// <summary>
    /// A given folder is created if missing and returned as an absolute path. For example,
    /// "src/mod" with /home/u as the current directory yields /home/u/src/mod. Without the option,
    /// the current directory is returned unchanged.
    /// </summary>
    protected virtual string GetOutputFolder(CommandLineArgs commandLineArgs)
    {
        var outputFolder = commandLineArgs.Options.GetOrNull(
            "o",
            "output-folder"
        );

        if (outputFolder != null)
        {
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }
            outputFolder = Path.GetFullPath(outputFolder);
        }
        else
        {
            outputFolder = Directory.GetCurrentDirectory();
        }

        return outputFolder;
    }

    /// <summary>
    /// Collects local repository paths in a fixed order, abp path first and then volo path. The
    /// conversion runs only if at least one path is given. It re-resolves the output folder from
    /// the same arguments, so it targets the folder the download used.
    /// </summary>
    protected virtual async Task CheckLocalRepositoryPath(CommandLineArgs commandLineArgs)
    {
        var localRepositoryPaths = new List<string>();

        var abpRepoPath = commandLineArgs.Options.GetOrNull(
            "abp-path"
        );

        if (abpRepoPath != null)
        {
            Logger.LogInformation("GitHub Abp Local Repository Path: {Path}", abpRepoPath);
            localRepositoryPaths.Add(abpRepoPath);
        }

        var voloRepoPath = commandLineArgs.Options.GetOrNull(
            "volo-path"
        );

        if (voloRepoPath != null)
        {
            Logger.LogInformation("GitHub Volo Local Repository Path: {Path}", voloRepoPath);
            localRepositoryPaths.Add(voloRepoPath);
        }

        if (localRepositoryPaths.Count > 0)
        {
            await LocalReferenceConverter.ConvertAsync(GetOutputFolder(commandLineArgs), localRepositoryPaths);
        }
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();

        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp get-source <module-name> [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("-o|--output-folder <output-folder>          (default: current folder)");
        sb.AppendLine("-v|--version <version>                      (default: latest version)");
        sb.AppendLine("--preview                                   (Use latest pre-release version if there is at least one pre-release after latest stable version)");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp get-source Volo.Blogging");
        sb.AppendLine("  abp get-source Volo.Blogging -o d:\\my-project");
        sb.AppendLine("");
        sb.AppendLine("See the documentation for more info: https://abp.io/docs/latest/cli");

        return sb.ToString();
    }

    public new static string GetShortDescription()
    {
        return "Download the source code of the specified module.";
    }
}
