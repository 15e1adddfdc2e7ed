/*
 * Integration mixin naming a target auth server package, with launch ports.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetAuthServer : ITemplateConfigWithTargetSolutionIntegration,
    ITemplateConfigWithRandomLaunchPorts
{
    string TargetAuthServerPackage { get; set; }
}
