/*
 * Pipeline step that checks an existing target solution has the expected template type before the
 * build continues. When the template config names a target solution, it loads that solution's info
 * through SolutionInfoLoader and throws a CliUsageException if its Template differs from the type
 * passed to the constructor.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class SolutionTypeConfirmStep : SolutionBuildPipelineStep
{
    private readonly string _targetSolutionTemplateType;

    public SolutionTypeConfirmStep(string targetSolutionTemplateType)
    {
        _targetSolutionTemplateType = targetSolutionTemplateType;
    }

    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // Configs without a target solution skip the check entirely.
        if (context.TemplateConfig is not ITemplateConfigWithTargetSolution templateConfig)
        {
            return;
        }

        var sourceSolution = await context.ServiceProvider
            .GetRequiredService<SolutionInfoLoader>()
            .LoadAsync(templateConfig.TargetSolutionPath);

        // Plain string equality, so the comparison is case-sensitive.
        if (sourceSolution.Template != _targetSolutionTemplateType)
        {
            throw new CliUsageException("Target solution is not a Microservice solution.");
        }
    }
}
