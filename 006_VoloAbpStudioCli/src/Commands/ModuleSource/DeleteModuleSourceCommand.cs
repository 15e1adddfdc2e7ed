/*
 * Removes a named module source. ExecuteAsync reads the name from -n or --name and logs an error
 * and returns when it is null or blank. Otherwise it asks the remote module source file manager to
 * delete that source and then logs the removal.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Modules.Remote;

namespace Volo.Abp.Studio.Cli.Commands.ModuleSource;

public class DeleteModuleSourceCommand : StudioConsoleCommandBase
{
    public const string Name = "delete-module-source";
    
    private readonly IRemoteModuleSourceFileManager _remoteModuleSourceFileManager;

    public DeleteModuleSourceCommand(
        IRemoteModuleSourceFileManager remoteModuleSourceFileManager)
    {
        _remoteModuleSourceFileManager = remoteModuleSourceFileManager;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var name = commandLineArgs.Options.GetOrNull(
            Options.SourceName.Short,
            Options.SourceName.Long
        );
        
        // Blank input ends the command without throwing, so the process still completes. The
        // success message is logged only after DeleteAsync returns.
        if (name.IsNullOrWhiteSpace())
        {
            Logger.LogError("--name parameter can't be empty!");
            return;
        }

        await _remoteModuleSourceFileManager.DeleteAsync(name!);
        
        Logger.LogInformation("\"{Name}\" is removed from module source list" , name);
    }
    
    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp delete-module-source --name|-n <source-name>");
        sb.AppendLine("");
        
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Deletes a module source.";
    }
    
    /// <summary>
    /// Option keys read by ExecuteAsync; the name is the only input needed to delete a source.
    /// </summary>
    public static class Options
    {
        public static class SourceName
        {
            public const string Short = "n";
            public const string Long = "name";
        }
    }
}
