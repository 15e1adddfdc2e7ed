/*
 * Modifier for System.Text.Json type info that drops object properties whose type matches the type
 * of any property declared on the given classes. ModifyTypeInfo has the shape of a contract
 * modifier, and non-object contracts pass through unchanged.
 */
using DynamicData;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization.Metadata;

namespace Volo.Abp.Studio.Json;

public class JsonIgnoreClassWithType
{
    private readonly IList<System.Type> _ignoredTypes;

    public JsonIgnoreClassWithType(params System.Type[] ignoredTypes)
    {
        if (_ignoredTypes == null)
        {
            _ignoredTypes = [];
        }

        foreach (var type in ignoredTypes)
        {
            // Collects the property types of each given class, not the classes themselves. For
            // example, a class with string and int properties causes every string and int property
            // to be skipped.
            _ignoredTypes.AddRange(type.GetProperties().Select(x => x.PropertyType));
        }
    }

    public void ModifyTypeInfo(JsonTypeInfo ti)
    {
        if (ti.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }

        ti.Properties.RemoveAll(prop => _ignoredTypes.Contains(prop.PropertyType));
    }
}
