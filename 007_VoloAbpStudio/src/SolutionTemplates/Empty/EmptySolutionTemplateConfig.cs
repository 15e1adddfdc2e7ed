/*
 * Configuration for the empty solution template: the output folder and solution name, plus the
 * template names "empty" and "module" as constants.
 */
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Empty;

public class EmptySolutionTemplateConfig : SolutionBuilderTemplateConfig, ITemplateConfigWithOutputFolderAndSolutionName
{
    public const string TemplateName = "empty";
    
    public const string ModuleTemplateName = "module";
    
    public string OutputFolder { get; set; }

    public SolutionName SolutionName { get; set; }
}
