using System.Collections.Generic;

namespace Volo.Abp.Studio.Licensing;

public static class LicenseAppSettingsHelperExtensions
{
    public static string? FindUsername(
        this LicenseAppSettingsHelper licenseAppSettingsHelper)
    {
        return licenseAppSettingsHelper.GetAppSettingValues().GetValueOrDefault("Username");
    }
    
    public static string? FindOrganization(
        this LicenseAppSettingsHelper licenseAppSettingsHelper)
    {
        return licenseAppSettingsHelper.GetAppSettingValues().GetValueOrDefault("Organization");
    }
}
