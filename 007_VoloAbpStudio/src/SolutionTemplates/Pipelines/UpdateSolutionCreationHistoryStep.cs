/*
 * Pipeline step that adds the template config and template name to the solution creation history
 * through SolutionCreationHistoryManager. Any exception from that call is caught and only its
 * message is logged, so a failed history update does not fail the build.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class UpdateSolutionCreationHistoryStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        try
        {
            await context.ServiceProvider.GetRequiredService<SolutionCreationHistoryManager>()
                .AddToHistoryAsync(context.TemplateConfig, context.TemplateName);
        }
        catch (Exception e)
        {
            context.ServiceProvider.GetRequiredService<ILogger<UpdateSolutionCreationHistoryStep>>()
                .LogError($"An error occured while updating solution creation history:{e.Message}");
        }
    }
}
