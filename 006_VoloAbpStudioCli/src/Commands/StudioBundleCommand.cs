/*
 * Runs ABP bundling by handing the request to an older CLI instead of bundling in-process.
 * ExecuteAsync first settles the working directory and the ABP version, which comes from the
 * version option or else from the first project file in that directory. If a version is found, it
 * makes sure the older CLI at exactly that version is installed. It then builds that CLI's
 * argument list from the forwarded options and runs it through OldCliRunner. The short description
 * is taken from the regular CLI's BundleCommand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.Cli.Bundling;
using Volo.Abp.Cli.Args;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Cli.OldCli;
using Volo.Abp.Studio.Modifying;
using CliCommands = Volo.Abp.Cli.Commands;

namespace Volo.Abp.Studio.Cli.Commands;

public class StudioBundleCommand : StudioConsoleCommandBase
{
    private readonly CliCommands.BundleCommand _cliBundleCommand;
    private readonly ICsprojFileManager _csprojFileManager;
    private readonly OldCliInstaller _oldCliInstaller;
    private readonly OldCliRunner _oldCliRunner;

    public StudioBundleCommand(
        CliCommands.BundleCommand cliBundleCommand, 
        ICsprojFileManager csprojFileManager,
        OldCliInstaller oldCliInstaller,
        OldCliRunner oldCliRunner)
    {
        _cliBundleCommand = cliBundleCommand;
        _csprojFileManager = csprojFileManager;
        _oldCliInstaller = oldCliInstaller;
        _oldCliRunner = oldCliRunner;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // Falls back to the process's current directory when neither -wd nor --working-directory
        // is given.
        var workingDirectory = commandLineArgs.Options.GetOrNull("wd", "working-directory") ?? 
                               Directory.GetCurrentDirectory();
        
        // An explicit -v/--version skips the project-file lookup, so no .csproj is needed then.
        // Without it, FindAbpVersionAsync throws BundlingException when the directory has no
        // project file. If the project file yields no version, the install step is skipped and
        // whichever older CLI is already installed runs.
        var abpVersion = commandLineArgs.Options.GetOrNull(Options.Version.Short, Options.Version.Long)
                         ?? await FindAbpVersionAsync(workingDirectory);
        
        if (abpVersion != null)
        {
            await InstallOldCliVersionIfNeededAsync(abpVersion);
        }

        // Argument order matters to the older CLI. For `abp bundle -f -t server` in /app the list
        // becomes ["bundle", "--working-directory", "/app", "-f", "-t", "server", "--old"]. The
        // working directory is always passed explicitly, even when it was defaulted.
        var oldCliArgs = new List<string>
        {
            "bundle",
            "--working-directory",
            workingDirectory
        };
        
        // Either the short or the long force flag becomes the short "-f" in the forwarded
        // arguments.
        if (commandLineArgs.Options.ContainsKey("f") || commandLineArgs.Options.ContainsKey("force"))
        {
            oldCliArgs.AddLast("-f");
        }

        var projectType = commandLineArgs.Options.GetOrNull("t", "project-type");
        
        if (projectType != null)
        {
            oldCliArgs.AddLast("-t");
            oldCliArgs.AddLast(projectType);
        }
        
        // "--old" is always appended last, after every optional argument.
        oldCliArgs.AddLast("--old");
        
        await _oldCliRunner.RunAsync(oldCliArgs.ToArray());
    }

    private async Task InstallOldCliVersionIfNeededAsync(string abpVersion)
    {
        var installedVersion = await _oldCliInstaller.GetInstalledVersionAsync();
        // Plain string equality, so any difference triggers an install, including a downgrade to
        // an older version.
        if (installedVersion == abpVersion)
        {
            return;
        }

        await _oldCliInstaller.InstallAsync(abpVersion);
    }
    
    private async Task<string?> FindAbpVersionAsync(string workingDirectory)
    {
        // Only the top level of the directory is searched, and only the first match is used.
        // Directory.GetFiles does not guarantee an order, so with several project files any one of
        // them may be chosen.
        var csprojFile = Directory.GetFiles(workingDirectory, "*.csproj", SearchOption.TopDirectoryOnly).FirstOrDefault();
        if (csprojFile == null)
        {
            throw new BundlingException("No project file found in the directory. The working directory must have a Blazor project file.");
        }

        return await _csprojFileManager.GetAbpVersionAsync(csprojFile);
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();

        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp bundle [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("-wd|--working-directory <directory-path>                (default: empty)");
        sb.AppendLine("-f | --force                                            (default: false)");
        sb.AppendLine("-t | --project-type                                     (default: webassembly)");
        sb.AppendLine("-v | --version                                          (Specifies the ABP Framework version that the project is using. This is helpful for those who use central package management)");
        sb.AppendLine("");
        sb.AppendLine("See the documentation for more info: https://abp.io/docs/latest/cli");

        return sb.ToString();
    }

    /// <summary>
    /// Hides the base class's static member and returns the regular CLI bundle command's
    /// description.
    /// </summary>
    public new static string GetShortDescription()
    {
        return CliCommands.BundleCommand.GetShortDescription();
    }

    /// <summary>
    /// Option names shared between ExecuteAsync and the usage text for the version switch.
    /// </summary>
    public static class Options
    {
        public static class Version
        {
            public const string Short = "v";
            public const string Long = "version";
        }
    }
}
