/*
 * Template configuration mixin exposing a settable text template management flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTextTemplateManagementOption
{
    bool TextTemplateManagement { get; set; }
}
