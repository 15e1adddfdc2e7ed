// Stands in for the framework's namespace Volo.Abp.DependencyInjection: the conventional registration of
// a module assembly's classes, and the service-collection extension that the callers use.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Volo.Abp.DependencyInjection;

public static class AbpServiceCollectionExtensions
{
    /// <summary>There are no class interceptors here, so there is nothing to disable.</summary>
    public static IServiceCollection DisableAbpClassInterceptors(this IServiceCollection services)
    {
        return services;
    }
}

internal static class ConventionalRegistrar
{
    private static readonly Type[] MarkerInterfaces =
        [typeof(ITransientDependency), typeof(ISingletonDependency), typeof(IScopedDependency)];

    public static void AddAssembly(IServiceCollection services, Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.Where(t => t != null).ToArray();
        }

        foreach (var type in types)
        {
            AddType(services, type);
        }
    }

    /// <summary>
    /// Registers the class as itself, its interfaces (other than System ones and the markers) and the
    /// types of [ExposeServices]. The other service types hand on to the class's own registration, so a
    /// singleton is one instance whatever it is resolved as.
    /// </summary>
    private static void AddType(IServiceCollection services, Type type)
    {
        if (!type.IsClass || type.IsAbstract)
        {
            return;
        }

        var lifetime = GetLifetime(type);
        if (lifetime == null)
        {
            return;
        }

        var dependency = type.GetCustomAttribute<DependencyAttribute>(true);
        var serviceTypes = GetServiceTypes(type);

        foreach (var serviceType in serviceTypes)
        {
            ServiceDescriptor descriptor;
            if (serviceType == type || type.IsGenericTypeDefinition)
            {
                descriptor = ServiceDescriptor.Describe(serviceType, type, lifetime.Value);
            }
            else
            {
                descriptor = ServiceDescriptor.Describe(serviceType, sp => sp.GetRequiredService(type), lifetime.Value);
            }

            if (dependency?.ReplaceServices == true)
            {
                services.RemoveAll(serviceType);
                services.Add(descriptor);
            }
            else if (dependency?.TryRegister == true)
            {
                services.TryAdd(descriptor);
            }
            else
            {
                services.Add(descriptor);
            }
        }
    }

    private static ServiceLifetime? GetLifetime(Type type)
    {
        if (typeof(ISingletonDependency).IsAssignableFrom(type))
        {
            return ServiceLifetime.Singleton;
        }

        if (typeof(IScopedDependency).IsAssignableFrom(type))
        {
            return ServiceLifetime.Scoped;
        }

        if (typeof(ITransientDependency).IsAssignableFrom(type))
        {
            return ServiceLifetime.Transient;
        }

        return null;
    }

    private static List<Type> GetServiceTypes(Type type)
    {
        // The class itself comes first: the other service types resolve through it.
        var serviceTypes = new List<Type> { type };

        foreach (var @interface in type.GetInterfaces())
        {
            if (MarkerInterfaces.Contains(@interface) || @interface.Namespace?.StartsWith("System") == true)
            {
                continue;
            }

            var serviceType = @interface;
            if (type.IsGenericTypeDefinition)
            {
                // An open generic class is registered only for the open generic interfaces that take its arguments.
                if (!@interface.IsGenericType || @interface.GenericTypeArguments.Any(a => !a.IsGenericParameter))
                {
                    continue;
                }

                serviceType = @interface.GetGenericTypeDefinition();
            }

            serviceTypes.AddIfNotContains(serviceType);
        }

        foreach (var exposed in type.GetCustomAttributes<ExposeServicesAttribute>(true).SelectMany(a => a.ServiceTypes))
        {
            serviceTypes.AddIfNotContains(exposed);
        }

        return serviceTypes;
    }
}
