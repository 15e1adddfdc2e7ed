/*
 * Maps keys to tool entries, with the default key comparer.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.RunProfiles;

public class RunnableToolInfoDictionary : Dictionary<string, RunnableToolInfo>
{
}
