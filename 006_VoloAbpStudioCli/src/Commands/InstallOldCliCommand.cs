/*
 * Runs the install-old-cli command. Its only work is to read the optional -v/--version value and
 * hand it to the injected OldCliInstaller, which does the installing. The other members supply the
 * usage text and the one-line description shown in help.
 */
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Cli.OldCli;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Installs the old CLI at the given version, or at the latest one, and points the "abp-old"
/// launcher at it.
/// </summary>
public class InstallOldCliCommand : StudioConsoleCommandBase
{
    private readonly OldCliInstaller _oldCliInstaller;

    public InstallOldCliCommand(OldCliInstaller oldCliInstaller)
    {
        _oldCliInstaller = oldCliInstaller;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // GetOrNull tries both the short and the long option name, so "-v 8.3.0" and "--version
        // 8.3.0" give the same value. When neither is given, the installer receives no version.
        await _oldCliInstaller.InstallAsync(commandLineArgs.Options.GetOrNull(Options.Version.Short, Options.Version.Long));
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp install-old-cli [-v <version>]");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp install-old-cli");
        sb.AppendLine("  abp install-old-cli -v 8.3.0");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Installs the old ABP CLI, used by commands ending with --old.";
    }

    public static class Options
    {
        public static class Version
        {
            public const string Short = "v";
            public const string Long = "version";
        }
    }
}
