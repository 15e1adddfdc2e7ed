/*
 * Newtonsoft.Json helpers that edit a JSON tree in place. They fetch or add a nested object,
 * rename a property while keeping its value, and remove a property addressed by a colon-separated
 * path.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Volo.Abp.Studio.Json;

public static class AbpStudioJsonExtensions
{
    public static JObject GetOrCreateProperty(this JObject obj, string propertyName)
    {
        // If the property exists but holds a non-object value such as a string, the cast gives
        // null and Add then throws, because the key is already present.
        var result = obj[propertyName] as JObject;
        if (result == null)
        {
            result = new JObject();
            obj.Add(propertyName, result);
        }

        return result;
    }

    /// <summary>
    /// Accepts either the property itself or its value token; for a value token, the parent
    /// property is renamed.
    /// </summary>
    public static void Rename(this JToken token, string newName)
    {
        if (token == null)
        {
            throw new ArgumentNullException(nameof(token), "Cannot rename a null token");
        }

        JProperty property;

        if (token.Type == JTokenType.Property)
        {
            if (token.Parent == null)
            {
                throw new InvalidOperationException("Cannot rename a property with no parent");
            }

            property = (JProperty)token;
        }
        else
        {
            if (token.Parent == null || token.Parent.Type != JTokenType.Property)
            {
                throw new InvalidOperationException("This token's parent is not a JProperty; cannot rename");
            }

            property = (JProperty)token.Parent;
        }

        var value = property.Value;

        property.Value = null; 
        var newProperty = new JProperty(newName, value);

        // Replacing in place keeps the renamed property at the same position within its parent
        // object.
        property.Replace(newProperty);
    }

    /// <summary>
    /// Walks colon-separated segments. For example, "Logging:LogLevel:Default" removes Default from
    /// obj.Logging.LogLevel. It returns false when any intermediate segment is missing or is not an
    /// object.
    /// </summary>
    public static bool TryRemoveProperty(this JObject obj, string propertyName)
    {
        string[] pathParts = propertyName.Split(':');
        JObject current;
        switch (pathParts.Length)
        {
            case 0:
                return false;
            case 1:
                return obj.Remove(pathParts[0]);
            default:
                current = obj[pathParts[0]] as JObject;
                for (int index = 1; index < pathParts.Length - 1; ++index)
                {
                    if (current == null)
                        return false;
                    current = current[pathParts[index]] as JObject;
                }
                return current?.Remove(pathParts[pathParts.Length - 1]) ?? false;
        }
    }
}
