// Stands in for the framework's object extension methods As<T> and To<T> (in namespace Volo.Abp, like
// the string extensions).
using System.Globalization;

namespace Volo.Abp;

public static class AbpObjectExtensions
{
    public static T As<T>(this object obj)
        where T : class
    {
        return (T)obj;
    }

    /// <summary>Converts with Convert.ChangeType under the invariant culture (a JValue converts too).</summary>
    public static T To<T>(this object obj)
        where T : struct
    {
        return (T)Convert.ChangeType(obj, typeof(T), CultureInfo.InvariantCulture);
    }
}
