/*
 * Template configuration mixin holding the solution folder path string.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithSolutionFolder
{
    string SolutionFolder { get; set; }
}
