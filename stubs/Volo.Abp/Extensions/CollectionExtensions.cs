// Stands in for the framework's collection and dictionary extension methods (in namespace Volo.Abp,
// like the string extensions).
namespace Volo.Abp;

public static class AbpCollectionExtensions
{
    public static bool IsNullOrEmpty<T>(this ICollection<T> source) => source == null || source.Count <= 0;

    /// <summary>
    /// A null source throws NullReferenceException here, whereas the framework's version checks it
    /// first and throws ArgumentNullException.
    /// </summary>
    public static bool AddIfNotContains<T>(this ICollection<T> source, T item)
    {
        if (source.Contains(item))
        {
            return false;
        }

        source.Add(item);
        return true;
    }

    /// <summary>Removes the items that match and returns them.</summary>
    public static IList<T> RemoveAll<T>(this ICollection<T> source, Func<T, bool> predicate)
    {
        var items = source.Where(predicate).ToList();
        foreach (var item in items)
        {
            source.Remove(item);
        }

        return items;
    }

    public static int FindIndex<T>(this IList<T> source, Predicate<T> selector)
    {
        for (var i = 0; i < source.Count; i++)
        {
            if (selector(source[i]))
            {
                return i;
            }
        }

        return -1;
    }

    public static void AddLast<T>(this IList<T> source, T item) => source.Insert(source.Count, item);

    public static string JoinAsString(this IEnumerable<string> source, string separator) => string.Join(separator, source);

    public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
    {
        return condition ? source.Where(predicate) : source;
    }

    public static bool IsIn<T>(this T item, params T[] list) => list.Contains(item);

    public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        return dictionary.TryGetValue(key, out var value) ? value : default;
    }

    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> factory)
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = factory();
            dictionary[key] = value;
        }

        return value;
    }
}
