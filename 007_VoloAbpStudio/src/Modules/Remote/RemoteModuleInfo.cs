/*
 * Holds a module's dependent module names, with a dictionary type keyed by string.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Modules.Remote;

internal class RemoteModuleInfo
{
    public List<string>? DependentModules { get; set; }
}

internal class RemoteModuleInfoDictionary : Dictionary<string, RemoteModuleInfo>
{
}
