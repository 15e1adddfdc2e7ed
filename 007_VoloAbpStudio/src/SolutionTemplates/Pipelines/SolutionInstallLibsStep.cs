/*
 * Queues a background task that installs client-side libraries in the output folder through
 * AbpCliManager. It runs only when the config supports the install-libs option and RunInstallLibs
 * is set. The installation is cancelled after seven minutes. A failed result is turned into an
 * exception through a localization key, with the solution's full name as ProjectName.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli;
using Volo.Abp.Studio.Cmd;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class SolutionInstallLibsStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithInstallLibsOption
            templateConfig || !templateConfig.RunInstallLibs)
        {
            return;
        }

        var asyncTaskService = context.ServiceProvider.GetRequiredService<IAsyncTaskService>();
        var abpCliManager = context.ServiceProvider.GetRequiredService<AbpCliManager>();
        var solutionPath = templateConfig.OutputFolder;
        await asyncTaskService.AddTaskAsync(new AsyncTask
        {
            Definition = "Installing client side libraries",
            Task = async () =>
            {
                var cancellationTokenSource = new CancellationTokenSource();
                // The token is created inside the task, so the seven minutes count from when the
                // task runs, not from when it is queued.
                cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(7.0));

                (await abpCliManager.InstallLibsAsync(
                        solutionPath,
                        cancellationTokenSource.Token
                    ))
                    .ThrowIfFailed(
                        "AbpStudio:AbpInstallingLibsFailed",
                        new Dictionary<string, object> { { "ProjectName", templateConfig.SolutionName.FullName } }
                    );
            }
        }, "The solution is being prepared before first run in the background tasks", null, false, true, true, true);
    }
}
