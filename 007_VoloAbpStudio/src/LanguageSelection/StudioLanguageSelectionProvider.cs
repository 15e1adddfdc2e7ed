/*
 * Supplies a fixed list of selectable UI languages and an extension that moves the neutral English
 * entry to the front of any language list, including that one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Localization;

namespace Volo.Abp.Studio.LanguageSelection;

public static class StudioLanguageSelectionProvider
{
    /// <summary>
    /// Each call builds a new list, so callers may change it freely; every entry uses the same code
    /// for culture and UI culture.
    /// </summary>
    public static List<LanguageInfo> GetAvailableLanguages() => [
        new("ar", "ar", "Arabic"),
        new("zh-Hans", "zh-Hans", "Chinese (Simplified)"),
        new("zh-Hant", "zh-Hant", "Chinese (Traditional)"),
        new("cs", "cs", "Czech"),
        new("en", "en", "English"),
        new("en-GB", "en-GB", "English (United Kingdom)"),
        new("fi", "fi", "Finnish"),
        new("fr", "fr", "French"),
        new("de-DE", "de-DE", "German (Germany)"),
        new("hi", "hi", "Hindi "),
        new("hu", "hu", "Hungarian"),
        new("is", "is", "Icelandic"),
        new("it", "it", "Italian"),
        new("pt-BR", "pt-BR", "Portuguese (Brazil)"),
        new("ro-RO", "ro-RO", "Romanian (Romania)"),
        new("ru", "ru", "Russian"),
        new("sk", "sk", "Slovak"),
        new("es", "es", "Spanish"),
        new("sv", "sv", "Swedish"),
        new("tr", "tr", "Turkish")
    ];

    /// <summary>
    /// Language list starts with English.
    /// </summary>
    public static List<LanguageInfo> OrderByEnglishFirst(this List<LanguageInfo> languages)
    {
        // Null or empty input gives a fresh empty list rather than null.
        if (languages == null || languages.Count == 0)
        {
            return new List<LanguageInfo>();
        }

        // Sorting descending on a bool puts true first, and the stable sort keeps the rest in
        // order; only "en" matches, so [fr, en, en-GB] becomes [en, fr, en-GB].
        return languages.OrderByDescending(l => l.CultureName.Equals("en", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}
