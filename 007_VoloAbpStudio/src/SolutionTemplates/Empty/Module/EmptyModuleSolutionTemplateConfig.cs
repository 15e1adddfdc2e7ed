/*
 * Configuration for adding an empty module to an existing solution: the module's output folder and
 * name, the target solution path, and the solution folder it is filed under.
 */
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Empty.Module;

public class EmptyModuleSolutionTemplateConfig : SolutionBuilderTemplateConfig, ITemplateConfigIndependentModule, ITemplateConfigWithTargetSolution, ITemplateConfigWithOutputFolderAndSolutionName, ITemplateConfigWithSolutionFolder
{
    public const string TemplateName = "empty:empty";

    public string OutputFolder { get; set; }
    
    public string SolutionFolder { get; set; }

    public SolutionName SolutionName { get; set; }
    
    public string TargetSolutionPath { get; set; }
}
