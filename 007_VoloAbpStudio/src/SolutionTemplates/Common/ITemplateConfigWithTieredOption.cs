/*
 * Lets a template configuration expose a single on/off Tiered setting.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTieredOption
{
    bool Tiered { get; set; }
}
