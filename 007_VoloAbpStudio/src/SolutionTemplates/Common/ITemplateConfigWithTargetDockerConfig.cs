/*
 * Integration mixin naming a target Docker directory, with launch ports.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetDockerConfig : ITemplateConfigWithTargetSolutionIntegration,
    ITemplateConfigWithRandomLaunchPorts
{
    string TargetDockerDirectory { get; set; }
}
