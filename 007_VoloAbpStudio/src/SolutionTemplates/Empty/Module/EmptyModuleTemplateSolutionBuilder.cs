/*
 * Adds an empty module to an existing solution. BuildAsync checks the config type, opens a
 * telemetry activity, creates the module at a path derived from the output folder and full name,
 * and registers it in the target solution under the given solution folder. It returns the created
 * module's path.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Solutions;
using IFileSystem = System.IO.Abstractions.IFileSystem;

namespace Volo.Abp.Studio.SolutionTemplates.Empty.Module;
public class EmptyModuleTemplateSolutionBuilder : TemplateSolutionBuilderBase
{
    private readonly IModuleManager _moduleManager;
    private readonly ISolutionManager _solutionManager;
    private IFileSystem FileSystem { get; }
    private readonly ITelemetryService _telemetryService;

    public EmptyModuleTemplateSolutionBuilder(
        IModuleManager moduleManager, 
        ISolutionManager solutionManager, 
        IFileSystem fileSystem,
        ITelemetryService telemetryService)
    {
        FileSystem = fileSystem;
        _telemetryService = telemetryService;
        _moduleManager = moduleManager;
        _solutionManager = solutionManager;
    }

    public override async Task<string> BuildAsync(SolutionBuilderContext context)
    {
        // A config of any other type stops the build before telemetry or file work starts, with an
        // Information-level exception naming the expected type.
        if (context.TemplateConfig is not EmptyModuleSolutionTemplateConfig templateConfig)
        {
            throw new AbpStudioException("AbpStudio:TemplateConfigurationCastError", logLevel: LogLevel.Information)
                .WithData("CorrectType", nameof(EmptyModuleSolutionTemplateConfig));
        }

        // The activity is disposed when the method exits, so it covers both module creation and
        // registration, including a failure in either.
        await using var _ = _telemetryService.TrackActivityAsync("AbpStudio.Solution.Add.Module.Empty");
        var modulePath = ModuleHelper.CalculatePath(templateConfig.OutputFolder, templateConfig.SolutionName.FullName);

        var moduleInfo = 
            await _moduleManager
                .CreateAsync(modulePath);

        // The module is only recorded in the target solution; no project is added to the .sln
        // and no reference is added.
        await _solutionManager.AddModuleAsync(
            templateConfig.TargetSolutionPath,
            modulePath,
            templateConfig.SolutionFolder);

        // Returns the path the module manager reports, not the computed modulePath.
        return moduleInfo.Path;
    }
}
