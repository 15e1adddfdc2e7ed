/*
 * Template configuration mixin exposing a settable social logins flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithSocialLoginOption
{
    bool SocialLogins { get; set; }
}
