/*
 * Template configuration mixin exposing a settable Aspire flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithAspireOption
{
    bool Aspire { get; set; }
}
