// Stands in for the framework's namespace Volo.Abp.Modularity: modules, [DependsOn] and the
// contexts that AbpApplication hands to them.
using Microsoft.Extensions.DependencyInjection;

namespace Volo.Abp.Modularity;

public abstract class AbpModule
{
    /// <summary>Set by the application while it configures the services.</summary>
    protected internal ServiceConfigurationContext ServiceConfigurationContext { get; internal set; }

    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }

    /// <summary>Adds a configure action for the options type (Microsoft.Extensions.Options); actions run in order.</summary>
    protected void Configure<TOptions>(Action<TOptions> configureOptions)
        where TOptions : class
    {
        ServiceConfigurationContext.Services.Configure(configureOptions);
    }

    public static bool IsAbpModule(Type type)
    {
        return type.IsClass && !type.IsAbstract && !type.IsGenericType && typeof(AbpModule).IsAssignableFrom(type);
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class DependsOnAttribute : Attribute
{
    public Type[] DependedTypes { get; }

    public DependsOnAttribute(params Type[] dependedTypes)
    {
        DependedTypes = dependedTypes ?? Type.EmptyTypes;
    }
}

public class ServiceConfigurationContext
{
    public IServiceCollection Services { get; }

    public ServiceConfigurationContext(IServiceCollection services)
    {
        Services = services;
    }
}
