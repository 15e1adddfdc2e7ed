/*
 * Template configuration mixin exposing a settable public website flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithPublicWebsite
{
    bool PublicWebsite { get; set; }
}
