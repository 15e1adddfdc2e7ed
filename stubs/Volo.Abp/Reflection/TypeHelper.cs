// Stands in for the framework's namespace Volo.Abp.Reflection: the type checks that the callers use.
namespace Volo.Abp.Reflection;

public static class TypeHelper
{
    public static bool IsNullable(Type type)
    {
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
    }

    public static Type GetFirstGenericArgumentIfNullable(this Type t)
    {
        return IsNullable(t) ? t.GetGenericArguments()[0] : t;
    }

    /// <summary>Primitives, string, decimal, dates, Guid and TimeSpan, their nullables and (if asked) enums.</summary>
    public static bool IsPrimitiveExtended(Type type, bool includeNullables = true, bool includeEnums = false)
    {
        if (IsPrimitiveExtendedInternal(type, includeEnums))
        {
            return true;
        }

        return includeNullables && IsNullable(type) && IsPrimitiveExtendedInternal(type.GenericTypeArguments[0], includeEnums);
    }

    private static bool IsPrimitiveExtendedInternal(Type type, bool includeEnums)
    {
        return type.IsPrimitive ||
               includeEnums && type.IsEnum ||
               type == typeof(string) ||
               type == typeof(decimal) ||
               type == typeof(DateTime) ||
               type == typeof(DateTimeOffset) ||
               type == typeof(TimeSpan) ||
               type == typeof(Guid);
    }
}
