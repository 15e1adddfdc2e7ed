/*
 * Target solution mixin tracking integration steps as a string-keyed completion map and an untyped
 * steps object.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetSolutionIntegration : ITemplateConfigWithTargetSolution
{
    Dictionary<string, bool> CompletedIntegrationSteps { get; set; }

    object IntegrationSteps { get; set; }
}
