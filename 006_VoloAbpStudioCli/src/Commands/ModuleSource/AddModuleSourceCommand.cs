/*
 * Registers a named module source from the command line. ExecuteAsync reads a name and a path,
 * each by its short or long option. If either is missing or blank, it logs an error and stops.
 * Otherwise it passes both to the remote module source file manager and then logs success.
 * GetUsageInfo and GetShortDescription supply help text, and the nested Options constants are the
 * option keys that ExecuteAsync reads.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Modules.Remote;

namespace Volo.Abp.Studio.Cli.Commands.ModuleSource;

public class AddModuleSourceCommand : StudioConsoleCommandBase
{
    /// <summary>
    /// Command word this class answers to; it matches the command in the usage line.
    /// </summary>
    public const string Name = "add-module-source";

    private readonly IRemoteModuleSourceFileManager _remoteModuleSourceFileManager;
    
    public AddModuleSourceCommand(IRemoteModuleSourceFileManager remoteModuleSourceFileManager)
    {
        _remoteModuleSourceFileManager = remoteModuleSourceFileManager;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var name = commandLineArgs.Options.GetOrNull(
            Options.SourceName.Short,
            Options.SourceName.Long
        );

        var path = commandLineArgs.Options.GetOrNull(
            Options.SourcePath.Short,
            Options.SourcePath.Long
        );

        // A whitespace-only value counts as missing, so "-n ' '" logs the error and nothing is
        // added. The method returns normally rather than throwing, and the success message is
        // never logged.
        if (name.IsNullOrWhiteSpace() || path.IsNullOrWhiteSpace())
        {
            Logger.LogError("--name or --path parameters can't be empty!");
            return;
        }

        await _remoteModuleSourceFileManager.AddAsync(name!, path!);
        
        Logger.LogInformation("\"{Name}\" is added to module source list" , name);
    }
    
    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp add-module-source --name|-n <source-name>  --path|-p <source-path>");
        sb.AppendLine("");
        
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Adds a new module source.";
    }
    
    public static class Options
    {
        public static class SourceName
        {
            public const string Short = "n";
            public const string Long = "name";
        }

        public static class SourcePath
        {
            public const string Short = "p";
            public const string Long = "path";
        }
    }
}
