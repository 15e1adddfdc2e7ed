// Stands in for the command-line host's "update" command (namespace Volo.Abp.Cli.Commands). Its
// NuGet part: every "Volo." package reference in the project files under the solution folder
// (-sp/-sn, a folder or a file in it, else the current folder) gets the version -v, else the newest
// stable version the configured sources hold. The npm part needs the maker's npm packages: it prints
// what it would update and changes nothing.
using System.Text;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Version;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public class UpdateCommand : IConsoleCommand, ITransientDependency
{
    private readonly PackageVersionCheckerService _packageVersionCheckerService;

    public UpdateCommand(PackageVersionCheckerService packageVersionCheckerService)
    {
        _packageVersionCheckerService = packageVersionCheckerService;
    }

    public async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var directory = commandLineArgs.Options.GetOrNull("sp", "solution-path") ??
                        commandLineArgs.Options.GetOrNull("sn", "solution-name") ??
                        Directory.GetCurrentDirectory();
        directory = Directory.Exists(directory) ? directory : Path.GetDirectoryName(Path.GetFullPath(directory))!;
        var version = commandLineArgs.Options.GetOrNull("v", "version");
        var kinds = new[] { "nuget", "npm" }.Where(commandLineArgs.Options.ContainsKey).ToArray();

        if (kinds.Length == 0 || kinds.Contains("nuget"))
        {
            await VoloPackageReferences.SetVersionsAsync(directory, async id =>
                version ?? (await _packageVersionCheckerService.GetLatestVersionOrNullAsync(id))?.Version.ToString());
        }

        if (kinds.Length == 0 || kinds.Contains("npm"))
        {
            Console.WriteLine($"Would update the npm packages in '{directory}' to {version ?? "the latest version"}; " +
                              "the npm updater of the command-line host is not available here, so they were not changed.");
        }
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
