/*
 * Describes a module by name, with an optional source and the names of modules it depends on.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Modules.Remote;

public class RemoteModule
{
    public string Name { get; set; }
    
    public string? Source { get; set; }
    
    public List<string>? DependentModules { get; set; }
}
