/*
 * Dictionary of SolutionModuleInfo entries, keyed by module name in SolutionManager.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Solutions;

public class SolutionModuleDictionary : Dictionary<string, SolutionModuleInfo>
{
    
}
