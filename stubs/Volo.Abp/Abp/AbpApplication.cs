// Stands in for the framework's namespace Volo.Abp: the application bootstrap (AbpApplicationFactory,
// IAbpApplication, AbpApplicationCreationOptions). It walks [DependsOn] from the start module, runs the
// modules' configure methods, registers each module assembly's ITransientDependency /
// ISingletonDependency / IScopedDependency classes and builds an Autofac container with property injection.
using System.IO.Abstractions;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Modularity.PlugIns;

namespace Volo.Abp;

public class AbpApplicationCreationOptions
{
    public IServiceCollection Services { get; }

    /// <summary>Extra modules: their types, or the assembly files that hold them.</summary>
    public PlugInSourceList PlugInSources { get; } = new();

    public AbpApplicationCreationOptions(IServiceCollection services)
    {
        Services = services;
    }
}

public static class AbpApplicationCreationOptionsExtensions
{
    /// <summary>The container is always Autofac here; kept for the callers that ask for it.</summary>
    public static void UseAutofac(this AbpApplicationCreationOptions options)
    {
    }
}

public interface IAbpApplication : IDisposable
{
    /// <summary>Null until CreateServiceProvider or Initialize runs.</summary>
    IServiceProvider ServiceProvider { get; }

    IServiceProvider CreateServiceProvider();

    /// <summary>Builds the service provider if needed.</summary>
    Task InitializeAsync();
}

public static class AbpApplicationFactory
{
    public static IAbpApplication Create(Type startupModuleType, Action<AbpApplicationCreationOptions> optionsAction = null)
    {
        return new AbpApplication(startupModuleType, new ServiceCollection(), optionsAction);
    }

    public static Task<IAbpApplication> CreateAsync<TStartupModule>(Action<AbpApplicationCreationOptions> optionsAction = null)
        where TStartupModule : AbpModule
    {
        return Task.FromResult(Create(typeof(TStartupModule), optionsAction));
    }
}

internal class AbpApplication : IAbpApplication
{
    private IServiceCollection Services { get; }

    public IServiceProvider ServiceProvider { get; private set; }

    private readonly List<AbpModule> _modules;
    private readonly List<Assembly> _assemblies;
    private IContainer _container;

    public AbpApplication(Type startupModuleType, IServiceCollection services, Action<AbpApplicationCreationOptions> optionsAction)
    {
        Services = services;

        var options = new AbpApplicationCreationOptions(services);
        optionsAction?.Invoke(options);

        var moduleTypes = new List<Type>();
        AddModuleWithDependencies(startupModuleType, moduleTypes);
        foreach (var plugInModuleType in options.PlugInSources.GetModuleTypes())
        {
            AddModuleWithDependencies(plugInModuleType, moduleTypes);
        }

        _modules = moduleTypes.Select(t => (AbpModule)Activator.CreateInstance(t)).ToList();
        _assemblies = new List<Assembly> { typeof(AbpApplication).Assembly };
        _assemblies.AddRange(moduleTypes.Select(t => t.Assembly).Where(a => a != typeof(AbpApplication).Assembly).Distinct());

        AddCoreServices(services);
        services.AddSingleton<IAbpApplication>(this);
        services.AddSingleton(new AbpModuleAssemblies(_assemblies));

        var context = new ServiceConfigurationContext(services);
        ConventionalRegistrar.AddAssembly(services, typeof(AbpApplication).Assembly);
        var registered = new HashSet<Assembly> { typeof(AbpApplication).Assembly };

        foreach (var module in _modules)
        {
            module.ServiceConfigurationContext = context;

            // A module's own classes are registered just before its ConfigureServices runs.
            if (registered.Add(module.GetType().Assembly))
            {
                ConventionalRegistrar.AddAssembly(services, module.GetType().Assembly);
            }

            module.ConfigureServices(context);
        }
    }

    /// <summary>Depth first, so every module comes after the modules it depends on.</summary>
    private static void AddModuleWithDependencies(Type moduleType, List<Type> moduleTypes)
    {
        if (!AbpModule.IsAbpModule(moduleType))
        {
            throw new AbpException("Not an ABP module class: " + moduleType.AssemblyQualifiedName);
        }

        if (moduleTypes.Contains(moduleType))
        {
            return;
        }

        foreach (var dependsOn in moduleType.GetCustomAttributes<DependsOnAttribute>(true))
        {
            foreach (var dependedType in dependsOn.DependedTypes)
            {
                AddModuleWithDependencies(dependedType, moduleTypes);
            }
        }

        if (!moduleTypes.Contains(moduleType))
        {
            moduleTypes.Add(moduleType);
        }
    }

    private static void AddCoreServices(IServiceCollection services)
    {
        services.AddOptions();
        services.AddLogging(builder => builder
            .AddConsole(options => options.FormatterName = CliConsoleFormatter.FormatterName)
            .AddConsoleFormatter<CliConsoleFormatter, Microsoft.Extensions.Logging.Console.ConsoleFormatterOptions>()
            .SetMinimumLevel(LogLevel.Information)
            // The framework's own request and host lines stay out of the program's output.
            .AddFilter("System", LogLevel.Warning)
            .AddFilter("Microsoft", LogLevel.Warning));
        services.AddLocalization();
        services.AddHttpClient();
        services.AddDistributedMemoryCache();
        services.TryAddSingleton<IFileSystem, FileSystem>();
    }

    public IServiceProvider CreateServiceProvider()
    {
        if (ServiceProvider != null)
        {
            return ServiceProvider;
        }

        var builder = new ContainerBuilder();
        PropertyInjection.Enable(builder);
        builder.Populate(Services);
        _container = builder.Build();
        ServiceProvider = new AutofacServiceProvider(_container);
        return ServiceProvider;
    }

    public Task InitializeAsync()
    {
        CreateServiceProvider();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Disposing the container flushes the console logger's queue.
        _container?.Dispose();
        _container = null;
    }
}

/// <summary>The assemblies of the loaded modules (and this one); the virtual file provider reads their embedded files.</summary>
public class AbpModuleAssemblies
{
    public IReadOnlyList<Assembly> Assemblies { get; }

    public AbpModuleAssemblies(IReadOnlyList<Assembly> assemblies)
    {
        Assemblies = assemblies;
    }
}
