/*
 * Prints every registered module source. ExecuteAsync fetches name-to-path pairs from the remote
 * module source file manager and writes a header, then one console line per pair. The command
 * takes no options.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Modules.Remote;

namespace Volo.Abp.Studio.Cli.Commands.ModuleSource;

public class ListModuleSourcesCommand : StudioConsoleCommandBase
{
    public const string Name = "list-module-sources";
    private readonly IRemoteModuleSourceFileManager _remoteModuleSourceFileManager;

    public ListModuleSourcesCommand(
        IRemoteModuleSourceFileManager remoteModuleSourceFileManager)
    {
        _remoteModuleSourceFileManager = remoteModuleSourceFileManager;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // Each entry is printed as "Name: <key> - Path: <value>" in the order the manager returns
        // them. With no sources, only the header line appears.
        var moduleSourceList = await _remoteModuleSourceFileManager.GetAllWithNamesAsync();
        Console.WriteLine("Module Source List:");
        foreach (var item in moduleSourceList)
        {
            Console.WriteLine("Name: " + item.Key + " - Path: " + item.Value);
        }
    }
    
    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp list-module-sources");
        sb.AppendLine("");
        
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Lists all module sources.";
    }
}
