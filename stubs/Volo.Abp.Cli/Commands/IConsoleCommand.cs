// Stands in for the command-line host's command contract (namespace Volo.Abp.Cli.Commands). A
// command type may also offer a public static GetShortDescription(), which the help list shows.
using Volo.Abp.Cli.Args;

namespace Volo.Abp.Cli.Commands;

public interface IConsoleCommand
{
    Task ExecuteAsync(CommandLineArgs commandLineArgs);

    string GetUsageInfo();
}
