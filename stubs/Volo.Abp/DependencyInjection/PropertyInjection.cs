// Stands in for the framework's property injection (Volo.Abp.Autofac): every class built by reflection
// from a non-framework assembly gets its public settable service properties (Logger, FileSystem,
// CancellationTokenProvider, CachedServiceProvider, ...) set from the container after construction.
using System.Collections;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Core.Activators.Reflection;
using Autofac.Core.Resolving.Pipeline;

namespace Volo.Abp.DependencyInjection;

internal static class PropertyInjection
{
    private static readonly ServicePropertySelector Selector = new();

    public static void Enable(ContainerBuilder builder)
    {
        builder.ComponentRegistryBuilder.Registered += (_, e) =>
        {
            if (e.ComponentRegistration.Activator is not ReflectionActivator activator ||
                !IsApplicationType(activator.LimitType))
            {
                return;
            }

            e.ComponentRegistration.ConfigurePipeline(pipeline =>
                pipeline.Use(PipelinePhase.Activation, MiddlewareInsertionMode.EndOfPhase, (context, next) =>
                {
                    next(context);
                    if (context.NewInstanceActivated)
                    {
                        context.InjectProperties(context.Instance!, Selector);
                    }
                }));
        };
    }

    private static bool IsApplicationType(Type type)
    {
        var name = type.Assembly.GetName().Name ?? string.Empty;
        return !name.StartsWith("System") && !name.StartsWith("Microsoft") && !name.StartsWith("Autofac");
    }

    /// <summary>Public settable properties of a service type: no value types, strings, collections or delegates.</summary>
    private sealed class ServicePropertySelector : IPropertySelector
    {
        public bool InjectProperty(PropertyInfo propertyInfo, object instance)
        {
            var type = propertyInfo.PropertyType;
            return propertyInfo.SetMethod?.IsPublic == true &&
                   propertyInfo.GetIndexParameters().Length == 0 &&
                   !type.IsValueType &&
                   !typeof(IEnumerable).IsAssignableFrom(type) &&
                   !typeof(Delegate).IsAssignableFrom(type) &&
                   !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Lazy<>));
        }
    }
}
