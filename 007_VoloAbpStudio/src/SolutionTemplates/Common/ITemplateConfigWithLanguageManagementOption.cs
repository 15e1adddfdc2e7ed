/*
 * Template configuration mixin exposing a settable language management flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithLanguageManagementOption
{
    bool LanguageManagement { get; set; }
}
