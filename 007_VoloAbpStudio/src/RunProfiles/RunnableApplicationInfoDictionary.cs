/*
 * Maps keys to application descriptions, with the default key comparer.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.RunProfiles;

public class RunnableApplicationInfoDictionary : Dictionary<string, RunnableApplicationInfo>
{
}
