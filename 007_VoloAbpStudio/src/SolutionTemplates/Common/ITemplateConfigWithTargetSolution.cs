/*
 * Template configuration mixin adding a target solution path to output folder, solution name and
 * solution folder.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetSolution : ITemplateConfigWithOutputFolderAndSolutionName,
    ITemplateConfigWithSolutionFolder
{
    public string TargetSolutionPath { get; set; }
}
