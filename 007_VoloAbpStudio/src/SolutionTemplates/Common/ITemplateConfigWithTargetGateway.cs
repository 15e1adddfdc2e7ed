/*
 * Integration mixin with a HashSet of target gateway packages, so duplicates collapse, plus launch
 * ports.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetGateway : ITemplateConfigWithTargetSolutionIntegration,
    ITemplateConfigWithRandomLaunchPorts
{
    HashSet<string> TargetGatewayPackages { get; set; }
}
