/*
 * Template configuration mixin marking a modular solution and listing additional module
 * definitions.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithModularityOption
{
    bool IsModularSolution { get; set; }
    List<AdditionalModuleDefinition> AdditionalModules { get; set; }
}
