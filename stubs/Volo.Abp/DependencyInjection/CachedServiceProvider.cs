// Stands in for the framework's namespace Volo.Abp.DependencyInjection: ICachedServiceProvider, a
// service provider that resolves each service type once per scope and hands back the same instance.
using System.Collections.Concurrent;

namespace Volo.Abp.DependencyInjection;

public interface ICachedServiceProvider : IServiceProvider
{
}

public class CachedServiceProvider : ICachedServiceProvider, IScopedDependency
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ConcurrentDictionary<Type, Lazy<object>> _cache = new();

    public CachedServiceProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public object GetService(Type serviceType)
    {
        return _cache.GetOrAdd(serviceType, type => new Lazy<object>(() => _serviceProvider.GetService(type))).Value;
    }
}
