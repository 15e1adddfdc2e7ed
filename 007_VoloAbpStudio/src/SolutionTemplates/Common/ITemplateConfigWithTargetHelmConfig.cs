/*
 * Integration mixin naming a target Helm directory, with launch ports.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetHelmConfig : ITemplateConfigWithTargetSolutionIntegration,
    ITemplateConfigWithRandomLaunchPorts
{
    string TargetHelmDirectory { get; set; }
}
