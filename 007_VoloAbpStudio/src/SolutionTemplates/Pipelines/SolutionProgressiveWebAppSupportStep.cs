/*
 * Queues a background task that adds Progressive Web App support to the output folder. It does
 * this only for configs that offer the option, use the "angular" UI framework and have
 * RunProgressiveWebAppSupport set. The support is added synchronously inside the task, which
 * returns an already completed Task.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.ProjectModification;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class SolutionProgressiveWebAppSupportStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // All three conditions must hold; any other UI framework skips the step even when the flag
        // is set.
        if (context.TemplateConfig is not ITemplateConfigWithProgressiveWebApp
            config || config.UiFramework != "angular" || !config.RunProgressiveWebAppSupport)
        {
            return;
        }

        var asyncTaskService = (IAsyncTaskService)context.ServiceProvider.GetRequiredService(typeof(IAsyncTaskService));
        var angularPwaSupportAdder =
            (AngularPwaSupportAdder)context.ServiceProvider.GetRequiredService(typeof(AngularPwaSupportAdder));

        await asyncTaskService.AddTaskAsync(new AsyncTask()
        {
            Definition = "Configuring Progressive Web App",
            Task = () =>
            {
                angularPwaSupportAdder.AddPwaSupport(config.OutputFolder);
                return Task.CompletedTask;
            }
        }, "The solution is being prepared before first run in the background tasks", null, false, true, true, true);
    }
}
