/*
 * Keyed dictionary of SolutionRunProfileInfo entries, one per run profile.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Solutions;

public class SolutionRunProfileDictionary : Dictionary<string, SolutionRunProfileInfo>
{
}
