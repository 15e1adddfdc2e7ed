/*
 * Queues a background task that runs "dotnet build" in the generated output folder. The step does
 * nothing for configs without an output folder. The services are resolved when the step runs, and
 * the task uses them later. A non-zero exit code logs the captured output as an error and fails
 * the task with a user-facing message at Warning level.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class SolutionBuildStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithOutputFolderAndSolutionName
            templateConfig)
        {
            return;
        }

        var asyncTaskService = (IAsyncTaskService)context.ServiceProvider.GetRequiredService(typeof(IAsyncTaskService));
        var cmdHelper = (ICmdHelper)context.ServiceProvider.GetRequiredService(typeof(ICmdHelper));
        var logger =
            (ILogger<SolutionBuildStep>)context.ServiceProvider.GetRequiredService(typeof(ILogger<SolutionBuildStep>));
        var outputFolder = templateConfig.OutputFolder;

        // The step finishes once the task is queued; the build itself runs later, so build
        // failures do not stop the pipeline's remaining steps.
        await asyncTaskService.AddTaskAsync(new AsyncTask
        {
            Definition = "Building solution",
            Task = async () =>
            {
                var buildResult = cmdHelper.RunCmdAndGetOutput("dotnet build", out var buildExitCode, outputFolder);

                if (buildExitCode != 0)
                {
                    // Empty output is not logged, but a non-zero exit still throws.
                    if (!buildResult.IsNullOrEmpty())
                    {
                        logger.LogError(buildResult);
                    }

                    throw new UserFriendlyException(
                        "Solution build failed!" + Environment.NewLine + "Please check the logs for more information.",
                        logLevel: LogLevel.Warning);
                }
            }
        }, "The solution is being prepared before first run in the background tasks", null, false, false, false, false);
    }
}
