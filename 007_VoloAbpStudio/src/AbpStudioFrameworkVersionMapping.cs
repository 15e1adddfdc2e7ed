/*
 * Holds one static table from framework version to the Studio versions paired with it, and looks
 * versions up in either direction.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio;

public static class AbpStudioFrameworkVersionMapping
{
    private static Dictionary<string, List<string>> Mapping { get; } = new Dictionary<string, List<string>>
    {
        { "9.1.1", ["0.9.26"] },
        { "9.1.2", ["0.9.26"] },
        { "9.1.3", ["0.9.26"] },
        { "9.2.0", ["1.0.0", "1.0.1"] },
        { "9.2.1", ["1.0.2"] },
        { "9.2.2", ["1.1.0", "1.1.1"] },
        { "9.2.3", ["1.1.2"] },
        { "9.3.0", ["1.2.1"] },
        { "9.3.1", ["1.2.1"] },
        { "9.3.2", ["1.2.2"] },
        { "9.3.3", ["1.3.0"] },
        { "9.3.4", ["1.3.0", "1.3.1", "1.3.2"] },
        { "9.3.5", ["1.3.3", "1.4.0", "1.4.1"] },
        { "9.3.6", ["1.4.2"] }
    };

    public static string FindFrameworkVersion(string studioVersion)
    {
        // Takes the first entry, in enumeration order, whose list holds the version; "1.2.1" sits
        // under both "9.3.0" and "9.3.1".
        foreach (var (frameworkVersion, studioVersions) in Mapping)
        {
            if (studioVersions.Contains(studioVersion))
            {
                return frameworkVersion;
            }
        }

        return null;
    }

    public static List<string> FindStudioVersions(string frameworkVersion)
    {
        // Hands back the shared stored list, or null for an unknown version.
        return Mapping.GetValueOrDefault(frameworkVersion);
    }
}
