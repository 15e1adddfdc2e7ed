/*
 * Replaces the placeholder company and project names in the file list with the names from the
 * config. It skips configs without an output folder. When the target has no company but the
 * placeholder does, lowercased "company/project" path segments are collapsed to the lowercased
 * project name first. A second pass for custom-placeholder configs replaces
 * "ServiceNameWithoutSuffix" with the project name minus a trailing "Service".
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding.Building.Steps;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class SolutionRenameStep : SolutionBuildPipelineStep
{
    public override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithOutputFolderAndSolutionName
            templateConfig)
        {
            return Task.CompletedTask;
        }

        // With placeholder MyCompanyName.MyProjectName and target "Bookstore",
        // "mycompanyname/myprojectname" becomes "bookstore". This runs before the general rename,
        // which would otherwise change those segments separately.
        if (templateConfig.SolutionName.CompanyName.IsNullOrEmpty() &&
            !context.PlaceholderSolutionName.CompanyName.IsNullOrEmpty())
        {
            RenameHelper.RenameAll(context.Files,
                context.PlaceholderSolutionName.CompanyName.ToLowerInvariant() + "/" +
                context.PlaceholderSolutionName.ProjectName.ToLowerInvariant(),
                templateConfig.SolutionName.ProjectName.ToLowerInvariant());
        }

        new SolutionRenamer(context.Files, context.PlaceholderSolutionName.CompanyName,
            context.PlaceholderSolutionName.ProjectName, templateConfig.SolutionName.CompanyName,
            templateConfig.SolutionName.ProjectName).Run();

        // For a project named "OrderingService" this pass writes "Ordering"; a name without that
        // suffix is used unchanged.
        if (context.TemplateConfig is ITemplateConfigWithCustomPlaceholders)
        {
            new SolutionRenamer(context.Files, context.PlaceholderSolutionName.CompanyName,
                "ServiceNameWithoutSuffix", templateConfig.SolutionName.CompanyName,
                templateConfig.SolutionName.ProjectName.RemovePostFix("Service")).Run();
        }
        
        return Task.CompletedTask;
    }
}
