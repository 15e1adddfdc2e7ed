/*
 * Creates an empty solution from an EmptySolutionTemplateConfig. It derives the solution path from
 * the output folder and full solution name, has the solution manager create the solution, then
 * sets its ignored HTTP request URLs and returns the path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.SolutionTemplates.Empty;

public class EmptyTemplateSolutionBuilder : TemplateSolutionBuilderBase
{
    private readonly ISolutionManager _solutionManager;

    public EmptyTemplateSolutionBuilder(
        ISolutionManager solutionManager)
    {
        _solutionManager = solutionManager;
    }

    public override async Task<string> BuildAsync(SolutionBuilderContext context)
    {
        // Any other config type is rejected with an Information-level exception that names the
        // expected type.
        if (context.TemplateConfig is not EmptySolutionTemplateConfig templateConfig)
        {
            throw new AbpStudioException("AbpStudio:TemplateConfigurationCastError", logLevel: LogLevel.Information)
                .WithData("CorrectType", nameof(EmptySolutionTemplateConfig));
        }
    
        var solutionPath =
            SolutionHelper.CalculatePath(templateConfig.OutputFolder, templateConfig.SolutionName.FullName);

        await _solutionManager.CreateAsync(solutionPath);

        // Runs after creation because it updates the solution at solutionPath. The pattern is
        // anchored at both ends, so only the path /metrics itself is ignored.
        await _solutionManager.UpdateIgnoredHttpRequestUrlsAsync(
            solutionPath,
            new HashSet<string>
            {
                "^/metrics$"
            }
        );

        return solutionPath;
    }
}
