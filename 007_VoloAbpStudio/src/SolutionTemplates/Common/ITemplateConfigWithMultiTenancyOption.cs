/*
 * Template configuration mixin exposing a settable multi-tenancy flag, also inherited by the file
 * management mixin.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithMultiTenancyOption
{
    bool MultiTenancy { get; set; }
}
