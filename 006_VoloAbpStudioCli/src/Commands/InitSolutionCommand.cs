/*
 * Implements the init-solution command. It resolves the target folder to an absolute path and
 * passes it, with the optional solution name, to the solution initializer, then logs the folder.
 * Every file the command creates is made by the initializer.
 */
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Initializer;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Turns an existing .NET solution folder into an ABP Studio solution: the .abpsln, the module and
/// package files and the default run profile.
/// </summary>
public class InitSolutionCommand : StudioConsoleCommandBase
{
    private readonly ISolutionInitializer _solutionInitializer;

    public InitSolutionCommand(ISolutionInitializer solutionInitializer)
    {
        _solutionInitializer = solutionInitializer;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // Without -d or --directory the current directory is used, which is already absolute.
        var directory = commandLineArgs.Options.GetOrNull(Options.Directory.Short, Options.Directory.Long) ??
                        FileSystem.Directory.GetCurrentDirectory();

        // A relative folder is joined to the current directory, so "src" run from "/work" becomes
        // "/work/src". A rooted path is kept as given.
        if (!FileSystem.Path.IsPathRooted(directory))
        {
            directory = FileSystem.Path.Combine(FileSystem.Directory.GetCurrentDirectory(), directory);
        }

        // The solution name is null when neither -sn nor --solution-name is given, and the
        // initializer receives it unchanged.
        await _solutionInitializer.InitializeAsync(
            directory,
            commandLineArgs.Options.GetOrNull(Options.SolutionName.Short, Options.SolutionName.Long));

        Logger.LogInformation("The solution in {Directory} is initialized.", directory);
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp init-solution [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("-d|--directory <directory>                  (default: current folder; must hold one .sln file)");
        sb.AppendLine("-sn|--solution-name <name>                  (name of the .abpsln file; default: the .sln name)");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp init-solution");
        sb.AppendLine("  abp init-solution -d C:\\MyProjects\\Acme.BookStore");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Initializes an ABP Studio solution from an existing .NET solution.";
    }

    /// <summary>
    /// Short and long option names, read with GetOrNull taking both forms.
    /// </summary>
    public static class Options
    {
        public static class Directory
        {
            public const string Short = "d";
            public const string Long = "directory";
        }

        public static class SolutionName
        {
            public const string Short = "sn";
            public const string Long = "solution-name";
        }
    }
}
