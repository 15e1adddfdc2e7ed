/*
 * Routes the three switch-to commands to their library counterparts, then updates an ABP Studio
 * module file, if one is found. ExecuteAsync picks the delegate by the command word. Only after
 * the delegate finishes does FindModulePathAsync look for a .abpmdl file, so the module manager
 * can adjust its import versions. The delegate and the module lookup receive the same
 * CommandLineArgs instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Commands;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modules;

namespace Volo.Abp.Studio.Cli.Commands;

public class StudioSwitchCommands : StudioConsoleCommandBase
{
    private readonly IModuleManager _moduleManager;
    private readonly SwitchToNightlyCommand _switchToNightlyCommand;
    private readonly SwitchToPreviewCommand _switchToPreviewCommand;
    private readonly SwitchToStableCommand _switchToStableCommand;

    public StudioSwitchCommands(
        IModuleManager moduleManager, 
        SwitchToNightlyCommand switchToNightlyCommand, 
        SwitchToPreviewCommand switchToPreviewCommand, 
        SwitchToStableCommand switchToStableCommand)
    {
        _moduleManager = moduleManager;
        _switchToNightlyCommand = switchToNightlyCommand;
        _switchToPreviewCommand = switchToPreviewCommand;
        _switchToStableCommand = switchToStableCommand;
    }
    
    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // Any other command word throws a usage exception carrying this class's help text before
        // any module file is searched.
        switch (commandLineArgs.Command)
        {
            case "switch-to-preview":
                await _switchToPreviewCommand.ExecuteAsync(commandLineArgs);
                break;
            case "switch-to-nightly":
                await _switchToNightlyCommand.ExecuteAsync(commandLineArgs);
                break;
            case "switch-to-stable":
                await _switchToStableCommand.ExecuteAsync(commandLineArgs);
                break;
            default:
                throw new CliUsageException(GetUsageInfo());
        }
        
        var modulePath = await FindModulePathAsync(commandLineArgs);

        // Finding no module file in the chosen directory is not an error. The package switch has
        // already run, so the command just ends without adjusting imports.
        if (modulePath.IsNullOrWhiteSpace())
        {
            return;
        }
        
        Logger.LogInformation("Adjusting import versions...");       
        await _moduleManager.AdjustImportVersionsAsync(modulePath);
    }

    /// <summary>
    /// Directory precedence is --solution-directory (-sd), then --directory (-d), then the current
    /// directory; for example, "-d src" with no -sd searches "src". Only that directory's top level
    /// is searched, and the first .abpmdl that GetFiles returns is used, or null when there is
    /// none.
    /// </summary>
    private async Task<string?> FindModulePathAsync(CommandLineArgs commandLineArgs)
    {
        var directoryArgument =
            commandLineArgs.Options.GetOrNull(
                "sd",
                "solution-directory"
            ) ??
            commandLineArgs.Options.GetOrNull(
                "d",
                "directory"
            ) ??
            FileSystem.Directory.GetCurrentDirectory();

        return FileSystem.Directory.GetFiles(directoryArgument, "*.abpmdl",
            SearchOption.TopDirectoryOnly).FirstOrDefault();
    }
    
    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("  abp switch-to-stable [options]");
        sb.AppendLine("  abp switch-to-preview [options]");
        sb.AppendLine("  abp switch-to-nightly [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("-d|--directory");
        sb.AppendLine("");
        sb.AppendLine("See the documentation for more info: https://abp.io/docs/latest/cli");

        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Switches versions of ABP packages.";
    }
}
