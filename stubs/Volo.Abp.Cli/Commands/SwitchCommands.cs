// Stands in for the command-line host's "switch-to-preview", "switch-to-nightly" and
// "switch-to-stable" commands (namespace Volo.Abp.Cli.Commands). The host's package switcher is not
// rebuilt: these plain stand-ins print what they would switch and change nothing.
using Volo.Abp.Cli.Args;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public class SwitchToPreviewCommand : ITransientDependency
{
    public Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        return SwitchCommandOutput.PrintAsync(commandLineArgs, "preview");
    }
}

public class SwitchToNightlyCommand : ITransientDependency
{
    public Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        return SwitchCommandOutput.PrintAsync(commandLineArgs, "nightly");
    }
}

public class SwitchToStableCommand : ITransientDependency
{
    public Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        return SwitchCommandOutput.PrintAsync(commandLineArgs, "stable");
    }
}

internal static class SwitchCommandOutput
{
    public static Task PrintAsync(CommandLineArgs commandLineArgs, string kind)
    {
        var directory = commandLineArgs.Options.GetOrNull("sd", "solution-directory") ??
                        commandLineArgs.Options.GetOrNull("d", "directory") ??
                        Directory.GetCurrentDirectory();

        Console.WriteLine(
            $"Would switch the ABP packages in '{directory}' to the latest {kind} versions; " +
            "the package switcher of the command-line host is not available here, so nothing was changed.");

        return Task.CompletedTask;
    }
}
