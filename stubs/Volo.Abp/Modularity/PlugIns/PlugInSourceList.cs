// Stands in for the framework's namespace Volo.Abp.Modularity.PlugIns: extra modules given by type or
// by assembly file; the application loads each file and adds its module classes.
using System.Reflection;
using System.Runtime.Loader;

namespace Volo.Abp.Modularity.PlugIns;

public class PlugInSourceList
{
    private readonly List<Type> _types = new();
    private readonly List<string> _files = new();

    public void AddTypes(params Type[] moduleTypes)
    {
        _types.AddRange(moduleTypes);
    }

    public void AddFiles(params string[] filePaths)
    {
        _files.AddRange(filePaths);
    }

    /// <summary>The given types, then the module classes of each file that exists.</summary>
    public List<Type> GetModuleTypes()
    {
        var moduleTypes = new List<Type>(_types);
        foreach (var file in _files.Where(File.Exists))
        {
            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));
            moduleTypes.AddRange(assembly.GetTypes().Where(AbpModule.IsAbpModule));
        }

        return moduleTypes;
    }
}
