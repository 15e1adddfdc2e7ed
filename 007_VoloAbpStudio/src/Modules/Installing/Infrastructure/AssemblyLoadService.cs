/*
 * Loads assembly files so that each one gets its own isolated load context. Dependencies are
 * resolved from the plugin's own dependency data, but any assembly already loaded in the default
 * context is reused. GetAssembliesAsync drives the loading, and PluginLoadContext supplies the
 * resolution rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modules.Installing.Infrastructure;

public class AssemblyLoadService: ITransientDependency
{
    public async Task<List<Assembly>> GetAssembliesAsync(params string[] paths)
    {
        var assemblies = new List<Assembly>();

        foreach (var path in paths)
        {
            // A new context for each path keeps the plugins' private dependencies apart, and the
            // path doubles as the context name.
            var loadContext = new PluginLoadContext(path);
            var assembly = loadContext.LoadFromAssemblyPath(path);

            assemblies.Add(assembly);
        }

        return assemblies;
    }
}

public class PluginLoadContext : AssemblyLoadContext
{
    private AssemblyDependencyResolver _resolver;

    public PluginLoadContext(string pluginPath) : base(pluginPath)
    {
        _resolver = new AssemblyDependencyResolver(pluginPath);
    }

    protected override Assembly Load(AssemblyName assemblyName)
    {
        // The match is on simple name only, so a copy already in the default context wins over
        // whatever version the plugin was built against. Shared types therefore stay identical
        // across contexts.
        var assembly = Default.Assemblies.FirstOrDefault(x => x.GetName().Name == assemblyName.Name);
        if (assembly != null)
        {
            return assembly;            
        }
        
        var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath != null)
        {
            return LoadFromAssemblyPath(assemblyPath);
        }

        // Returning null lets the runtime fall back to the default context.
        return null;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        string libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (libraryPath != null)
        {
            return LoadUnmanagedDllFromPath(libraryPath);
        }

        // IntPtr.Zero makes the runtime use its default native library probing.
        return IntPtr.Zero;
    }
}
