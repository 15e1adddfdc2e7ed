/*
 * Names a string-keyed map of ModuleFolderInfo values and adds no members.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Modules;

public class ModuleFolderDictionary : Dictionary<string, ModuleFolderInfo>
{
}
