// Stands in for the framework's namespace Volo.Abp.Localization: localizable strings resolved through
// Microsoft.Extensions.Localization (IStringLocalizerFactory) by their resource type, and LanguageInfo.
using Microsoft.Extensions.Localization;

namespace Volo.Abp.Localization;

public interface ILocalizableString
{
    LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory);
}

public class LocalizableString : ILocalizableString
{
    public Type ResourceType { get; }

    public string Name { get; }

    public LocalizableString(Type resourceType, string name)
    {
        ResourceType = resourceType;
        Name = Check.NotNullOrEmpty(name, nameof(name));
    }

    /// <summary>Looks the name up in the resource's localizer; a missing entry gives the name itself.</summary>
    public LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory)
    {
        return stringLocalizerFactory.Create(ResourceType)[Name];
    }

    public static LocalizableString Create<TResource>(string name)
    {
        return new LocalizableString(typeof(TResource), name);
    }

    public override string ToString() => Name;
}

public class LanguageInfo
{
    public string CultureName { get; set; }

    public string UiCultureName { get; set; }

    public string DisplayName { get; set; }

    public LanguageInfo(string cultureName, string uiCultureName = null, string displayName = null)
    {
        CultureName = cultureName;
        UiCultureName = uiCultureName ?? cultureName;
        DisplayName = displayName ?? cultureName;
    }
}
