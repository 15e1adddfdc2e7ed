using NuGet.Configuration;

namespace Volo.Abp.Studio.NuGet;

public static class NuGetExtensions
{
    /// <summary>The global packages folder of NuGet (NUGET_PACKAGES, the config's globalPackagesFolder, or ~/.nuget/packages).</summary>
    public static string GetLocalCachePath()
    {
        return SettingsUtility.GetGlobalPackagesFolder(Settings.LoadDefaultSettings(root: null));
    }
}
