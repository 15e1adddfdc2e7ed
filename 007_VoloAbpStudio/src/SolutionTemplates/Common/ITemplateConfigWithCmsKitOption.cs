/*
 * Template configuration mixin exposing a settable CMS kit flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithCmsKitOption
{
    bool Cmskit { get; set; }
}
