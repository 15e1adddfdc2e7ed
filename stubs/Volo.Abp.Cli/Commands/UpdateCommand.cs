// Stands in for the command-line host's "update" command (namespace Volo.Abp.Cli.Commands). The
// host's package updater is not rebuilt: this plain stand-in prints what it would update and changes
// nothing.
using System.Text;
using Volo.Abp.Cli.Args;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public class UpdateCommand : IConsoleCommand, ITransientDependency
{
    public Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var directory = commandLineArgs.Options.GetOrNull("sp", "solution-path") ??
                        commandLineArgs.Options.GetOrNull("sn", "solution-name") ??
                        Directory.GetCurrentDirectory();
        var version = commandLineArgs.Options.GetOrNull("v", "version") ?? "the latest version";
        var kinds = new[] { "nuget", "npm" }.Where(commandLineArgs.Options.ContainsKey).ToArray();

        Console.WriteLine(
            $"Would update the {(kinds.Length == 0 ? "NuGet and npm" : string.Join(" and ", kinds))} packages in " +
            $"'{directory}' to {version}; the package updater of the command-line host is not available here, so nothing was changed.");

        return Task.CompletedTask;
    }

    public string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp update [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("--npm                                    (Only updates npm packages)");
        sb.AppendLine("--nuget                                  (Only updates NuGet packages)");
        sb.AppendLine("-sp|--solution-path                      (Specify the solution path)");
        sb.AppendLine("-sn|--solution-name                      (Specify the solution name)");
        sb.AppendLine("-v|--version <version>                   (default: latest version)");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Updates all ABP related NuGet and npm packages in a solution.";
    }
}
