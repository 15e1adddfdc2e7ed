// Stands in for the framework's namespace Volo.Abp.DependencyInjection: the marker interfaces and
// attributes that the conventional registration (see AbpApplication) reads.
namespace Volo.Abp.DependencyInjection;

/// <summary>Registered as transient by the module's assembly scan.</summary>
public interface ITransientDependency
{
}

/// <summary>Registered as singleton by the module's assembly scan.</summary>
public interface ISingletonDependency
{
}

/// <summary>Registered as scoped by the module's assembly scan.</summary>
public interface IScopedDependency
{
}

[AttributeUsage(AttributeTargets.Class)]
public class DependencyAttribute : Attribute
{
    /// <summary>Removes the earlier registrations of the exposed services.</summary>
    public bool ReplaceServices { get; set; }

    /// <summary>Registers a service only if nothing is registered for it yet.</summary>
    public bool TryRegister { get; set; }
}

/// <summary>Names the service types a class is registered as, besides itself.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ExposeServicesAttribute : Attribute
{
    public Type[] ServiceTypes { get; }

    public ExposeServicesAttribute(params Type[] serviceTypes)
    {
        ServiceTypes = serviceTypes ?? Type.EmptyTypes;
    }
}
