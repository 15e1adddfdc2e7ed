/*
 * Registers a newly generated ABP module with an existing solution in two stages that run in
 * order: first it finds the generated .abpmdl file under the output folder and adds it to the
 * target solution, optionally inside a solution folder; then it adds the template's runnable
 * applications to the solution's run profiles. Each stage quietly returns when the template config
 * lacks the interface it needs. Applications go into the default profile or, failing that, the
 * first profile. For Aspire solutions they also go into a profile named "Aspire", as disabled
 * entries under "Applications".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.RunProfiles;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class AddNewAbpModuleToAbpSolutionStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        await AddNewModuleToSolutionExplorerAsync(context);

        await AddNewModuleToSolutionRunnerAsync(context);
    }

    private async Task AddNewModuleToSolutionRunnerAsync(SolutionBuildPipelineContext context)
    {
        // Only templates that contribute runnable applications take part in this stage.
        if (context.TemplateConfig is not ITemplateConfigWithRunnableApplicationContribution templateConfig)
        {
            return;
        }

        var solution = await context.ServiceProvider.GetRequiredService<SolutionInfoLoader>().LoadAsync(templateConfig.TargetSolutionPath);
        var profiles = solution.RunProfiles;

        // A solution without run profiles has nowhere to put the applications, so nothing is
        // added.
        if (profiles.Count == 0)
        {
            return;
        }

        var applications = await templateConfig.GetRunnableApplicationsAsync();

        var defaultProfileName = solution.DefaultRunProfile ?? "Default";
        // Example: DefaultRunProfile is null, so the name is "Default"; if no profile has that
        // key, the first dictionary entry is used. The Count check above guarantees an entry
        // exists.
        var targetProfile = profiles.ContainsKey(defaultProfileName) ? profiles[defaultProfileName] : profiles.FirstOrDefault().Value;
        var runProfileFileManager = context.ServiceProvider.GetRequiredService<RunProfileFileManager>();
        await AddDotnetApplications(runProfileFileManager, applications, targetProfile);

        // CreationInfo stores the Aspire flag as the string "true", not as a bool.
        var aspire = solution.CreationInfo?.Aspire == "true";
        if (aspire)
        {
            var aspireRunProfileName = "Aspire";
            // When Aspire is already the default profile, the call above already targeted it, so
            // returning avoids adding the applications twice.
            if (aspireRunProfileName == solution.DefaultRunProfile)
            {
                //It's already added
                return;
            }

            // Yields null when no profile key equals "Aspire", which skips the block below.
            var aspireRunProfilePath = profiles.Keys.FirstOrDefault(p => p == aspireRunProfileName);
            if (!aspireRunProfilePath.IsNullOrEmpty())
            {
                targetProfile = profiles[aspireRunProfilePath];
                // These contribution objects are changed only after they were added to the default
                // profile, so that profile keeps the original Runnable and Folder values.
                foreach (var application in applications)
                {
                    //Disable the Apps in the Run Profile by default.
                    application.Runnable = false;
                    application.Folder = "Applications";
                }

                await AddDotnetApplications(runProfileFileManager, applications, targetProfile);
            }
        }
    }

    private async Task AddNewModuleToSolutionExplorerAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithTargetSolution templateConfig)
        {
            return;
        }

        var newModuleFilePath = FindNewModuleFilePath(templateConfig);
        if (newModuleFilePath == null)
        {
            return;
        }

        var solutionManager = context.ServiceProvider.GetRequiredService<SolutionManager>();
        string? solutionFolder = null;
        if (context.TemplateConfig is ITemplateConfigWithSolutionFolder templateConfigWithSolutionFolder)
        {
            solutionFolder = templateConfigWithSolutionFolder.SolutionFolder;
        }

        await solutionManager.AddModuleAsync(templateConfig.TargetSolutionPath, newModuleFilePath, solutionFolder, true, true);
    }

    /// <summary>
    /// Example: ProjectName "Acme.Orders" gives the pattern "*Acme.Orders.abpmdl". The first match
    /// in any subdirectory wins, and null means no module file was generated.
    /// </summary>
    private string? FindNewModuleFilePath(ITemplateConfigWithTargetSolution templateConfig)
    {
        return Directory.GetFiles(
            templateConfig.OutputFolder,
            "*" + templateConfig.SolutionName.ProjectName + ".abpmdl",
            SearchOption.AllDirectories).FirstOrDefault();
    }

    /// <summary>
    /// Only contributions of type "dotnet-project" are written. Other types are skipped without any
    /// error.
    /// </summary>
    private static async Task AddDotnetApplications(
        RunProfileFileManager runProfileFileManager,
        List<RunnableApplicationContribution> applications,
        SolutionRunProfileInfo targetProfile)
    {
        foreach (var app in applications)
        {
            if (app.Type == "dotnet-project")
            {
                await runProfileFileManager.AddDotnetApplicationAsync(
                    targetProfile.Path,
                    app.Name,
                    app.Path,
                    app.BaseUrl,
                    app.KubernetesService,
                    app.Folder,
                    app.HealthStatusEndpoint,
                    app.HealthUiEndpoint,
                    app.Runnable);
            }
        }
    }
}
