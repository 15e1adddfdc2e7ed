/*
 * Template configuration mixin exposing a settable dynamic localization flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithDynamicLocalization
{
    bool DynamicLocalization { get; set; }
}
