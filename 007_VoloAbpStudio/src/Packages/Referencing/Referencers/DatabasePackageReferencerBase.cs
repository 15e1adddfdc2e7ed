/*
 * Gives database referencers a helper that copies every connection string from the referenced
 * package's appsettings file into the target's.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Referencing.Referencers;

public abstract class DatabasePackageReferencerBase : PackageReferencerBase
{
    /// <summary>
    /// Does nothing when either file is missing; each entry is written by key, with false passed on
    /// every call.
    /// </summary>
    protected async Task CopyConnectionString(PackageInfo targetPackage, PackageInfo referencePackage)
    {
        var targetAppSettings = FindAppSettings(targetPackage.Path);
        var referenceAppSettings = FindAppSettings(referencePackage.Path);

        if (targetAppSettings == null || referenceAppSettings == null)
        {
            return;
        }

        var connectionStrings = await AppSettingsFileManager.GetConnectionStringsAsync(referenceAppSettings);
        foreach (var connectionString in connectionStrings)
        {
            await AppSettingsFileManager.SetConnectionStringAsync(targetAppSettings, connectionString.Key,
                connectionString.Value, false);
        }
    }

    /// <summary>
    /// Checks the package directory first, then its wwwroot folder. The pattern matches names
    /// ending in appsettings.json, such as appsettings.json, but not appsettings.Development.json.
    /// </summary>
    private string? FindAppSettings(string packagePath)
    {
        var directory = FileSystem.Path.GetDirectoryName(packagePath);
        var wwwrootPath = FileSystem.Path.Combine(directory, "wwwroot");

        var appSettingsPath = FileSystem.Directory
            .GetFiles(directory!, "*appsettings.json", SearchOption.TopDirectoryOnly).FirstOrDefault();

        if (appSettingsPath == null && FileSystem.Directory.Exists(wwwrootPath))
        {
            appSettingsPath = FileSystem.Directory
                .GetFiles(wwwrootPath!, "*appsettings.json", SearchOption.TopDirectoryOnly)
                .FirstOrDefault();
        }

        return appSettingsPath;
    }
}
