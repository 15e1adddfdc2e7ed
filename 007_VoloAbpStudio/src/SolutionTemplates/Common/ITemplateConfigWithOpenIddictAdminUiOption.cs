/*
 * Template configuration mixin exposing a settable OpenIddict admin UI flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithOpenIddictAdminUiOption
{
    bool OpenIddictAdmin { get; set; }
}
