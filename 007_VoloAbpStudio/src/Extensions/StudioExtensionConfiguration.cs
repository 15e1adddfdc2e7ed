/*
 * Root shape of the extensions JSON file, holding its list of extension entries.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Extensions;

public class StudioExtensionConfiguration
{
    public List<StudioExtensionInfo> Extensions { get; set; }
}
