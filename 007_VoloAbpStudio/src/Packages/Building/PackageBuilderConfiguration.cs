/*
 * Pairs a package builder type with a localizable title; PackageBuilderFactory resolves
 * BuilderType from a service provider.
 */
using System;
using Volo.Abp.Localization;

namespace Volo.Abp.Studio.Packages.Building;

public class PackageBuilderConfiguration
{
    public Type BuilderType { get; set; }
    
    public LocalizableString Title { get; set; }

    public PackageBuilderConfiguration(Type builderType, LocalizableString title)
    {
        BuilderType = builderType;
        Title = title;
    }
}
