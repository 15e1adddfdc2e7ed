using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Internal.Telemetry;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Prints the name of every module returned by the module info provider, each prefixed with "&gt;
/// ". The listing runs inside a telemetry activity.
/// </summary>
public class StudioListModulesCommand : StudioConsoleCommandBase
{
    protected IModuleInfoProvider ModuleInfoProvider { get; }

    private readonly ITelemetryService _telemetryService;

    public StudioListModulesCommand(IModuleInfoProvider moduleInfoProvider, ITelemetryService telemetryService)
    {
        ModuleInfoProvider = moduleInfoProvider;
        _telemetryService = telemetryService;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // The activity is disposed asynchronously when the method exits, after all names have been
        // printed. The braces below only form a plain block and do not shorten that scope.
        await using var _ = _telemetryService.TrackActivityAsync("AbpCli.Comands.ListModules");
        {
            var modules = await ModuleInfoProvider.GetModuleListAsync();

            foreach (var module in modules)
            {
                // Writes straight to standard output rather than through the logger, so the list
                // appears even when logging is silent.
                Console.WriteLine("> " + module.Name);
            }
        }
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();

        sb.AppendLine("");
        sb.AppendLine("'list-modules' command is used for listing open source application modules.");
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("  abp list-modules");
        sb.AppendLine("");
        sb.AppendLine("See the documentation for more info: https://abp.io/docs/latest/cli");

        return sb.ToString();
    }

    public new static string GetShortDescription()
    {
        return "List application modules base on remote module stores";
    }
}
