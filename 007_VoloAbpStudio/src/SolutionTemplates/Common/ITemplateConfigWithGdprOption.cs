/*
 * Template configuration mixin exposing a settable GDPR flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithGdprOption
{
    bool Gdpr { get; set; }
}
