/*
 * Template configuration mixin exposing a settable separate tenant schema flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithSeparateTenantSchema
{
    bool SeparateTenantSchema { get; set; }
}
