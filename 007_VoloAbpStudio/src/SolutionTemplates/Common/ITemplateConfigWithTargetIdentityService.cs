/*
 * Integration mixin naming a target identity service package, with launch ports.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetIdentityService : ITemplateConfigWithTargetSolutionIntegration,
    ITemplateConfigWithRandomLaunchPorts
{
    string TargetIdentityServicePackage { get; set; }
}
