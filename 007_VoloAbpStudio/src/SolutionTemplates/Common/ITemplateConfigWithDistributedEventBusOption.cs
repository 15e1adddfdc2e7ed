/*
 * Template configuration mixin holding the distributed event bus choice as a string.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithDistributedEventBusOption
{
    string DistributedEventBus { get; set; }
}
