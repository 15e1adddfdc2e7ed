/*
 * Typed read and write helpers for DictionaryBasedObject entries, which hold string values under
 * camel-cased keys. Setting stores the value's ToString text, and setting null removes the key.
 * Reads fetch the string and convert it to primitives, enums, Guid or their nullable forms. The
 * OrException variants throw AbpStudioException when the key is absent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Volo.Abp.Reflection;

namespace Volo.Abp.Studio.Collections;

public static class DictionaryBasedObjectExtensions
{
    public static TSource SetProperty<TSource>(this TSource source, string name, object value)
        where TSource : DictionaryBasedObject
    {
        if (value == null)
        {
            // Removing the key makes later reads return their default value.
            source.Remove(name.ToCamelCase());
        }
        else
        {
            source[name.ToCamelCase()] = value.ToString();
        }

        return source;
    }

    public static string GetPropertyOrDefault(this DictionaryBasedObject dictionaryBasedObject, string name, string defaultValue = null)
    {
        // A missing key gives null, so the default applies.
        return dictionaryBasedObject.GetOrDefault(name.ToCamelCase()) ?? defaultValue;
    }

    public static TProperty GetPropertyOrDefault<TProperty>(this DictionaryBasedObject dictionaryBasedObject, string name, TProperty defaultValue = default)
    {
        var value = dictionaryBasedObject.GetPropertyOrDefault(name);
        // A missing property returns the default before any conversion is tried.
        if (value == null)
        {
            return defaultValue;
        }

        // A nullable target is unwrapped first. For example, int? with the text "42" converts as
        // int to 42, and that value then casts to int?.
        if (TypeHelper.IsPrimitiveExtended(typeof(TProperty), includeEnums: true))
        {
            var type = typeof(TProperty);

            if (TypeHelper.IsNullable(type))
            {
                type = TypeHelper.GetFirstGenericArgumentIfNullable(type);
            }

            // Guid cannot go through Convert.ChangeType, so its TypeConverter parses the invariant
            // text.
            if (type == typeof(Guid))
            {
                return (TProperty)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
            }

            if (type.IsEnum)
            {
                // Enum.Parse accepts a case-sensitive member name or a numeric string.
                return (TProperty)Enum.Parse(type, value);
            }

            return (TProperty)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        // Any type outside the primitive set, such as a class or collection, ends up here.
        throw new AbpException("GetProperty<TProperty> does not support non-primitive types. Use non-generic GetProperty method and handle type casting manually.");
    }

    public static TProperty GetPropertyOrException<TProperty>(this DictionaryBasedObject dictionaryBasedObject, string name, string exceptionMessage = null)
    {
        var value = dictionaryBasedObject.GetPropertyOrDefault(name);
        if (value == null)
        {
            throw new AbpStudioException(message: exceptionMessage ?? $"Property '{name}' is not found.");
        }

        // The first read only checks that the key exists, and this call converts the value to the
        // requested type.
        return dictionaryBasedObject.GetPropertyOrDefault<TProperty>(name);
    }

    public static string GetPropertyOrException(this DictionaryBasedObject dictionaryBasedObject, string name, string exceptionMessage = null)
    {
        var value = dictionaryBasedObject.GetPropertyOrDefault(name);
        if (value == null)
        {
            // A custom message replaces the default text that names the missing property.
            throw new AbpStudioException(message: exceptionMessage ?? $"Property '{name}' is not found.");
        }

        return value;
    }
}
