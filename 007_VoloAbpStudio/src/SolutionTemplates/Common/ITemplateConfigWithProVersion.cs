/*
 * Template configuration mixin with Pro and open source template flags.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithProVersion
{
    bool Pro { get; set; }
    bool UseOpenSourceTemplate { get; set; }
}
