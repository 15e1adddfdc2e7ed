using System.Collections.Generic;

namespace Volo.Abp.Studio.Licensing;

public static class LicenseAppSettingsHelperExtensions
{
    public static string? FindUsername(
        this LicenseAppSettingsHelper licenseAppSettingsHelper)
    {
        // Null when the key or the settings file is absent.
        return licenseAppSettingsHelper.GetAppSettingValues().GetValueOrDefault("Username");
    }
    
    public static string? FindOrganization(
        this LicenseAppSettingsHelper licenseAppSettingsHelper)
    {
        return licenseAppSettingsHelper.GetAppSettingValues().GetValueOrDefault("Organization");
    }

    /// <summary>
    /// The base address of the licensed NuGet source (ending with "/"): the host's package source
    /// with the developer API key of the licence (an empty key when there is no licence).
    /// </summary>
    public static string GetNugetSource(
        this LicenseAppSettingsHelper licenseAppSettingsHelper)
    {
        // DeveloperApiKey is only filled by StudioModelHandler. Until then, or when no key was
        // obtained, the source is built with an empty key.
        return Volo.Abp.Cli.CliUrls.GetNuGetServiceIndexUrl(StudioModelHandler.DeveloperApiKey?.ApiKey ?? string.Empty)
            .RemovePostFix("v3/index.json");
    }
}
