/*
 * Integration mixin with a HashSet of target UI application packages and a target Angular project
 * folder.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetUiApplication : ITemplateConfigWithTargetSolutionIntegration
{
    HashSet<string> TargetUiApplicationPackages { get; set; }

    string TargetAngularProjectFolder { get; set; }
}
