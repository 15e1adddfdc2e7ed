using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Extensions;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Downloads the extensions listed in the extension settings file that are not in the local package
/// cache yet. The start-up check skips this command, so it runs only once.
/// </summary>
public class CheckExtensionsCommand : StudioConsoleCommandBase
{
    private readonly NugetExtensionManager _nugetExtensionManager;

    public CheckExtensionsCommand(NugetExtensionManager nugetExtensionManager)
    {
        _nugetExtensionManager = nugetExtensionManager;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var downloadedExtensions = await _nugetExtensionManager.DownloadAsync();

        if (downloadedExtensions.Count == 0)
        {
            Logger.LogInformation("All extensions are up to date.");
            return;
        }

        Logger.LogInformation("Extensions downloaded: {Names}", downloadedExtensions.Select(x => x.Name).JoinAsString(", "));
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp check-extensions");
        sb.AppendLine("");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Downloads the missing extensions.";
    }
}
