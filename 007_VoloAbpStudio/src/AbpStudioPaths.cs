using System;
using System.IO;

namespace Volo.Abp.Studio;

/// <summary>
/// The files and folders the studio keeps under the user's home folder (~/.abp/studio). Each is
/// computed on access, so a changed home folder is followed; the root folder is created when it is
/// missing, so the files in it can be written directly.
/// </summary>
public static class AbpStudioPaths
{
    public static string StudioRoot => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".abp", "studio")).FullName;

    public static string SecretsFile => Path.Combine(StudioRoot, "secrets.json");

    public static string MetadataFile => Path.Combine(StudioRoot, "metadata.json");

    public static string AppSettingsFile => Path.Combine(StudioRoot, "appsettings.json");

    public static string SolutionCreationHistoryFile => Path.Combine(StudioRoot, "solution-creation-history.json");

    public static string AbpModuleStores => Path.Combine(StudioRoot, "module-stores.xml");

    public static string OldCliRoot => Path.Combine(StudioRoot, "old-cli");
}
