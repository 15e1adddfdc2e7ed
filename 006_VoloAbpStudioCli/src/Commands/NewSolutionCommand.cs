/*
 * Creates a solution from a template. ExecuteAsync first looks for a JSON config, taken from a
 * history id or from a ready-config file. The template name comes from that JSON, or else from the
 * options with a configured default. In a new service scope it then resolves the template's CLI
 * service, which builds the template config from either the command-line options or the JSON. That
 * config goes to the solution builder, and the creation is recorded in the history only
 * afterwards. The CLI service and the builder use the same scope, so they share its scoped
 * services.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.Telemetry.Attributes;
using TemplateOptions = Volo.Abp.Studio.Cli.SolutionTemplates.Common.SolutionTemplateCliServiceExtensions.Options;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Creates a solution from a template. The config comes from the command line, or from a ready
/// config file (-rcp) or an earlier creation (-shi) read as JSON; every creation is recorded in the
/// solution creation history.
/// </summary>
[SendsTelemetry(TrackNameRequiredGroups = [1])]
public class NewSolutionCommand : StudioConsoleCommandBase
{
    public static class Options
    {
        public static class Template
        {
            public const string Short = "t";
            public const string Long = "template";
        }
    }

    private readonly ISolutionBuilder _solutionBuilder;
    private readonly SolutionCreationHistoryManager _solutionCreationHistoryManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly AbpStudioSolutionTemplateCliOptions _options;
    private readonly ITelemetryService _telemetryService;

    public NewSolutionCommand(
        ISolutionBuilder solutionBuilder,
        SolutionCreationHistoryManager solutionCreationHistoryManager,
        IOptions<AbpStudioSolutionTemplateCliOptions> options,
        ITelemetryService telemetryService,
        IServiceProvider serviceProvider)
    {
        _solutionBuilder = solutionBuilder;
        _solutionCreationHistoryManager = solutionCreationHistoryManager;
        _options = options.Value;
        _telemetryService = telemetryService;
        _serviceProvider = serviceProvider;

        // The logger starts as a null logger, so log messages are dropped unless a real logger is
        // assigned to Logger later.
        Logger = NullLogger<NewSolutionCommand>.Instance;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // The tracker is disposed when the method ends, so the tracked activity covers the whole
        // creation, including an exception thrown part way.
        await using var _ = _telemetryService.TrackActivityAsync("AbpCli.Comands.NewSolution");

        var jsonConfig = await GetJsonConfigOrNullAsync(commandLineArgs);
        // A templateName in the JSON wins over -t. For example, a history record holding
        // "templateName": "empty" uses that template whatever -t says. GetTemplateName runs only
        // when there is no JSON or the key is missing.
        var templateName = jsonConfig?["templateName"]?.ToString() ?? GetTemplateName(commandLineArgs);

        Logger.LogInformation("Creating your solution...");
        Logger.LogInformation("Using template: " + templateName);

        // Disposed when the method ends, so scoped services resolved for this template and for the
        // builder last for this one creation only.
        using var serviceScope = _serviceProvider.CreateScope();

        // The options map the template name to a service type. The cast needs that type to derive
        // from SolutionTemplateCliService, and throws InvalidCastException if it does not.
        var cliService = (SolutionTemplateCliService)serviceScope.ServiceProvider.GetRequiredService(_options.GetCliSolutionTemplateService(templateName));

        // Both branches receive the command-line args. The JSON branch gets the parsed config as
        // well.
        var templateConfig = jsonConfig == null
            ? await cliService.BuildTemplateConfigFromCommandsAsync(commandLineArgs)
            : await cliService.BuildTemplateConfigFromJsonAsync(commandLineArgs, jsonConfig);

        // The builder gets the scope's provider, so it resolves services from the same scope as
        // the CLI service.
        var solutionPath = await _solutionBuilder.BuildAsync(
            new SolutionBuilderContext(serviceScope.ServiceProvider, templateName, templateConfig)
        );

        // History is written only after the build returns, so a build that throws leaves no
        // record. The record goes through the CLI service's own history manager. The injected
        // _solutionCreationHistoryManager field is used only to read history, in
        // GetJsonConfigOrNullAsync.
        await cliService.SolutionCreationHistoryManager.AddToHistoryAsync(templateConfig, templateName);

        Logger.LogInformation("Your solution has been created: {SolutionPath}", solutionPath);
    }

    /// <summary>
    /// Returns the config to reuse, or null to build from the options. A history id takes
    /// precedence: when -shi is given, -rcp is never read.
    /// </summary>
    private async Task<JObject?> GetJsonConfigOrNullAsync(CommandLineArgs commandLineArgs)
    {
        var historyId = commandLineArgs.Options.GetOrNull(TemplateOptions.SolutionHistoryId.Short, TemplateOptions.SolutionHistoryId.Long);
        if (!historyId.IsNullOrWhiteSpace())
        {
            return await _solutionCreationHistoryManager.ReadConfigFromHistoryAsync(historyId!);
        }

        var readyConfigPath = commandLineArgs.Options.GetOrNull(TemplateOptions.ReadyConfigPath.Short, TemplateOptions.ReadyConfigPath.Long);
        if (readyConfigPath.IsNullOrWhiteSpace())
        {
            return null;
        }

        // A ready-config path that is given but points to no file is a usage error; the command
        // does not fall back to the options.
        if (!FileSystem.File.Exists(readyConfigPath))
        {
            throw new CliUsageException("Config file not found: " + readyConfigPath);
        }

        // If the file does not hold a JSON object, JObject.Parse throws, and nothing here catches
        // it.
        return JObject.Parse(await FileSystem.File.ReadAllTextAsync(readyConfigPath!));
    }

    private string GetTemplateName(CommandLineArgs commandLineArgs)
    {
        // -t wins over DefaultSolutionTemplateName. The default is used only when the option is
        // absent, because ?? checks for null, not for blank.
        var templateName = commandLineArgs.Options.GetOrNull(Options.Template.Short, Options.Template.Long) ??
                           _options.DefaultSolutionTemplateName;

        // A blank name, whether from the option or from the default, is rejected. The message
        // names the options class where a default can be set.
        if (templateName.IsNullOrWhiteSpace())
        {
            throw new CliUsageException(
                $"Not specified a solution template and no default template is set in the configuration {typeof(AbpStudioSolutionTemplateCliOptions).FullName}."
            );
        }

        return templateName!;
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");

        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp new <solution-name> [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("-t|--template <template-name>               (default: empty)");
        sb.AppendLine("-o|--output-folder <output-folder>          (default: current folder)");
        sb.AppendLine("-csf|--create-solution-folder               (creates a folder named after the solution)");
        sb.AppendLine("-rcp|--ready-config-path <json-file>        (reads the solution config from a file)");
        sb.AppendLine("-shi|--solution-history-id <id>             (uses the config of an earlier creation)");
        sb.AppendLine("");

        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp new Acme.BookStore");
        sb.AppendLine("  abp new Acme.BookStore -o C:\\MyProjects -csf");

        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Creates a new solution.";
    }
}
