/*
 * Adds a new module to an ABP Studio solution. ExecuteAsync finds or creates the target .abpsln
 * file and loads it. If the module count has reached the current license limit, it logs a message
 * and stops. Otherwise it resolves the template name and gets that template's CLI service from a
 * new DI scope. The service turns the command arguments into a template config, which
 * ISolutionBuilder then builds. GetTargetSolutionFile writes the resolved solution path back into
 * the arguments, so the config is built from arguments that already carry it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Localization;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.Telemetry.Attributes;

namespace Volo.Abp.Studio.Cli.Commands;

[SendsTelemetry(TrackNameRequiredGroups = [1])]
public class NewModuleCommand : StudioConsoleCommandBase
{
    public static class Options
    {
        public static class Template
        {
            public const string Short = "t";
            public const string Long = "template";
        }
    }
    
    private readonly SolutionInfoLoader _solutionInfoLoader;
    private readonly ISolutionBuilder _solutionBuilder;
    private readonly SolutionFileManager _solutionFileManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly SolutionLimitationOptions _solutionLimitationOptions;
    private readonly AbpStudioSolutionTemplateCliOptions _options;
    private readonly ITelemetryService _telemetryService;
    private readonly IStringLocalizer<AbpStudioResource> _localizer;

    public NewModuleCommand(
        SolutionInfoLoader solutionInfoLoader,
        ISolutionBuilder solutionBuilder,
        SolutionFileManager solutionFileManager,
        IOptions<AbpStudioSolutionTemplateCliOptions> options,
        ITelemetryService telemetryService,
        IOptions<SolutionLimitationOptions> solutionLimitationOptions,
        IStringLocalizer<AbpStudioResource> localizer, IServiceProvider serviceProvider)
    {
        _solutionInfoLoader = solutionInfoLoader;
        _solutionBuilder = solutionBuilder;
        _solutionFileManager = solutionFileManager;
        _options = options.Value;
        _solutionLimitationOptions = solutionLimitationOptions.Value;
        _localizer = localizer;
        _serviceProvider = serviceProvider;
        _telemetryService = telemetryService;

        Logger = NullLogger<NewModuleCommand>.Instance;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // The activity is disposed when ExecuteAsync exits, including the early return at the
        // module limit.
        await using var _ = _telemetryService.TrackActivityAsync("AbpCli.Comands.NewModule");

        var targetSolutionFilePath = await GetTargetSolutionFile(commandLineArgs);
        
        var solutionInfo = await _solutionInfoLoader.LoadAsync(targetSolutionFilePath);
        
        var moduleCount = solutionInfo.Modules.Count;
        
        var currentLimitationDefinition = _solutionLimitationOptions
            .GetCurrentLimitationDefinition();
        
        // Example: with MaxModuleCount 3 and three modules, 3 <= 3 holds and nothing is created.
        // The command logs the reason and returns normally instead of throwing.
        if (currentLimitationDefinition.MaxModuleCount <= moduleCount)
        {
            Logger.LogWarning(_localizer["LimitationTitle"]);
        
            Logger.LogError(_localizer["ModuleCountReachedLimitationMessage", currentLimitationDefinition.LicenseType.ToString()]);
            
            Logger.LogInformation("Consider upgrading your ABP license to create more modules.");
        
            return;
        }
        
        var templateName = GetTemplateName(commandLineArgs, solutionInfo.Template);
        
        Logger.LogInformation("Creating your module...");
        Logger.LogInformation("Using template: " + templateName);
        
        // The scope lasts until ExecuteAsync ends, so the resolved template service and the
        // provider handed to the builder context stay usable through BuildAsync.
        using var serviceScope = _serviceProvider.CreateScope();

        // The service type is chosen by template name and cast directly, so a type not derived
        // from SolutionTemplateCliService raises an InvalidCastException.
        var cliService = (SolutionTemplateCliService)serviceScope.ServiceProvider.GetRequiredService(_options.GetCliModuleTemplateService(templateName));
        
        // The config is built only now, after GetTargetSolutionFile may have added target-solution
        // to the options it reads from.
        await _solutionBuilder.BuildAsync(
            new SolutionBuilderContext(
                serviceScope.ServiceProvider,
                templateName,
                await cliService.BuildTemplateConfigFromCommandsAsync(commandLineArgs)
            )
        );
        
        Logger.LogInformation("Your new module has been created.");
    }

    /// <summary>
    /// An explicit -ts/--target-solution must end in .abpsln. It is returned without being made
    /// absolute or checked for existence. Without it, the output folder comes from
    /// -o/--output-folder or the current directory, made absolute if relative.
    /// </summary>
    private async Task<string> GetTargetSolutionFile(CommandLineArgs commandLineArgs)
    {
        var targetSolutionPath = commandLineArgs.Options.GetOrNull("ts", "target-solution");

        if (targetSolutionPath.IsNullOrWhiteSpace())
        {
            var outputPath = commandLineArgs.Options.GetOrNull("o", "output-folder") ?? Directory.GetCurrentDirectory();

            if (!FileSystem.Path.IsPathRooted(outputPath))
            {
                outputPath = FileSystem.Path.Combine(FileSystem.Directory.GetCurrentDirectory(), outputPath);
            }
            
            // With -csf/--create-solution-folder, a subfolder named after the normalized target is
            // created and the search continues from there. CreateDirectory does nothing if the
            // folder already exists.
            if (commandLineArgs.Options.ContainsKey("csf") || commandLineArgs.Options.ContainsKey("create-solution-folder"))
            {
                outputPath = Path.Combine(outputPath, commandLineArgs.Target.NormalizeNamespace());
                FileSystem.Directory.CreateDirectory(outputPath);
            }

            // The search starts at the output folder. If no .abpsln is found, an empty solution
            // file named after the normalized target is created in that folder.
            targetSolutionPath = PathHelper.FindFileUpwards(FileSystem, "*.abpsln", outputPath);

            if (targetSolutionPath == null)
            {
                targetSolutionPath = Path.Combine(outputPath, commandLineArgs.Target.NormalizeNamespace()) + ".abpsln";

                await _solutionFileManager.CreateAsync(targetSolutionPath);
            }

            // The resolved path is stored under the long key, so later readers of commandLineArgs
            // find the same solution file.
            commandLineArgs.Options.Add("target-solution", targetSolutionPath);
        }
        else if (!targetSolutionPath.EndsWith(".abpsln"))
        {
            throw new CliUsageException($"{targetSolutionPath} is not a ABP Studio solution file.");
        }

        return targetSolutionPath;
    }

    /// <summary>
    /// A blank -t/--template falls back to DefaultModuleTemplateName, and a usage error is thrown
    /// if that is blank too. A name without ':' is prefixed with the solution's template: solution
    /// template "S" and module template "basic" give "S:basic", while "X:basic" is kept as is.
    /// </summary>
    private string GetTemplateName(CommandLineArgs commandLineArgs, string solutionTemplate)
    {
        var templateName = commandLineArgs.Options.GetOrNull(Options.Template.Short, Options.Template.Long);

        if (templateName.IsNullOrWhiteSpace())
        {
            templateName = _options.DefaultModuleTemplateName;

            if (templateName.IsNullOrWhiteSpace())
            {
                throw new CliUsageException(
                    $"Not specified a solution template and no default template is set in the configuration {typeof(AbpStudioSolutionTemplateCliOptions).FullName}."
                );
            }
        }

        return templateName.Contains(':')
            ? templateName
            : solutionTemplate + ":" + templateName;
    }

    /// <summary>
    /// Unlike the Kubernetes commands, the usage text here does not depend on an access check.
    /// </summary>
    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");

        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp new-module <module-name>");
        sb.AppendLine("");

        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp new-module MyCompanyName.MyProjectName");
        sb.AppendLine("  abp new-module MyCompanyName.MyProjectName --add-to-solution --path C:\\MyProjects\\Acme.abpsln");
        sb.AppendLine("  abp new-module MyCompanyName.MyProjectName --path C:\\MyProjects\\MyProjectName\\MyCompanyName.MyProjectName.abpmdl");

        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Creates a new module.";
    }
}
