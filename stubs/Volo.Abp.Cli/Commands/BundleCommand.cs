// Stands in for the command-line host's "bundle" and "cli" commands (namespace
// Volo.Abp.Cli.Commands). 006 runs bundling through the old CLI and its own "cli" command; it takes
// only the bundle command's description from here and names CliCommand as a logger category.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public class BundleCommand : ITransientDependency
{
    public static string GetShortDescription()
    {
        return "Bundles all third party styles and scripts required by modules and updates index.html file.";
    }
}

public class CliCommand
{
}
