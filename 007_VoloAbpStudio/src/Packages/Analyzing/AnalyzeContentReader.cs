/*
 * Maps analysis content-type names to the concrete PackageContentAnalyzeModel subclasses that
 * declare them, so that JSON entries can be deserialized into the right type. The map is built
 * lazily on the first lookup by scanning the assemblies loaded in the current AppDomain. After
 * that it is reused for the lifetime of the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;

namespace Volo.Abp.Studio.Packages.Analyzing;

public class AnalyzeContentReader : ISingletonDependency
{
    /// <summary>
    /// Keyed by PackageContentItemNameAttribute.Name. It stays empty until the first GetContentType
    /// call fills it.
    /// </summary>
    protected readonly Dictionary<string, Type> ContentTypeDictionary;

    public AnalyzeContentReader()
    {
        ContentTypeDictionary = new Dictionary<string, Type>();
    }

    public Type GetContentType(string contentTypeName)
    {
        // An empty map starts the scan. If preparation throws, the exception is dropped, and while
        // the map stays empty the next call scans again.
        if (ContentTypeDictionary.Count == 0)
        {
            try
            {
                PrepareContentTypeDictionary();
            }
            catch (Exception)
            {
            }
        }

        if (!ContentTypeDictionary.ContainsKey(contentTypeName))
        {
            return null;
        }
        
        return ContentTypeDictionary[contentTypeName];
    }

    private void PrepareContentTypeDictionary()
    {
        var derivedType = typeof(PackageContentAnalyzeModel);
        
        var allAssemblies = AppDomain.CurrentDomain.GetAssemblies();

        var types = new List<Type>();

        foreach (var assembly in allAssemblies)
        {
            try
            {
                // An assembly whose types cannot be loaded throws here and is skipped, so the scan
                // continues with the rest.
                var assemblyTypes = assembly.GetTypes();
                types.AddRange(assemblyTypes);
            }
            catch (Exception)
            {
            }
        }

        var derivedTypes = types.Distinct()
            .Where(t => t != derivedType && derivedType.IsAssignableFrom(t));
        
        foreach (var type in derivedTypes)
        {
            var typeNameAttribute = type.GetSingleAttributeOrNull<PackageContentItemNameAttribute>(true);
            if (typeNameAttribute != null)
            {
                // TryAdd keeps the first type found for a name and ignores later types that
                // declare the same name.
                ContentTypeDictionary.TryAdd(typeNameAttribute.Name, type);
            }
        }
    }
}
