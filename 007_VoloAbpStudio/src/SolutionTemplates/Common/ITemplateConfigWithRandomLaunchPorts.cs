/*
 * Template configuration mixin mapping launch port names to port numbers, plus a method listing
 * the names.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithRandomLaunchPorts
{
    Dictionary<string, int> LaunchPorts { get; set; }

    List<string> GetLaunchPortNames();
}
