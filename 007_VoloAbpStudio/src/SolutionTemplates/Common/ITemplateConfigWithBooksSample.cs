/*
 * Template configuration mixin exposing a settable books sample flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithBooksSample
{
    bool BooksSample { get; set; }
}
