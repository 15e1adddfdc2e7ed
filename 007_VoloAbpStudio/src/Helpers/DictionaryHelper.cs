/*
 * Turns a string-to-string dictionary into an ExpandoObject, so each key can be read as a dynamic
 * member. If asked, it first rewrites each key to snake case and strips diacritics.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Volo.Abp.Studio.Helpers;

public static class DictionaryHelper
{
    public static object GetDictionaryAsAnonObject(this Dictionary<string, string> dictionary, bool useSnakeCase = false)
    {
        if (useSnakeCase)
        {
            // If two keys end up with the same snake-case form, ToDictionary throws on the
            // duplicate key.
            dictionary = dictionary.ToDictionary(x => StringHelper.RemoveDiacritics(x.Key.ToSnakeCase()), x => x.Value);
        }

        return dictionary.ToDictionary(metadata => metadata.Key, metadata => (object)metadata.Value)
            .Aggregate((IDictionary<string, object>)new ExpandoObject(), (a, p) =>
            {
                a.Add(p);
                return a;
            });
    }
}
