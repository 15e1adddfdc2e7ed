/*
 * Template configuration mixin holding a settable list of service strings.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithAdditionalMicroservicesOption
{
    List<string> Services { get; set; }
}
