/*
 * Template configuration mixin exposing a settable flag for including test projects.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTestProjectsOption
{
    bool IncludeTests { get; set; }
}
