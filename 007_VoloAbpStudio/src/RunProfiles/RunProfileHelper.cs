/*
 * Derives a run profile's name from its file path: "profiles/Dev.ABPRUN.json" becomes "Dev",
 * matching the suffix case-insensitively.
 */
namespace Volo.Abp.Studio.RunProfiles;

public static class RunProfileHelper
{
    public static string GetNameFromPath(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        return Path.GetFileName(path)
            .RemovePostFix(
                StringComparison.OrdinalIgnoreCase,
                ".abprun.json"
            );
    }
}
