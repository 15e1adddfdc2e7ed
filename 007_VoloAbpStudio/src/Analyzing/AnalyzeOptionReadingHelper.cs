using System.IO;
using Newtonsoft.Json.Linq;

namespace Volo.Abp.Studio.Analyzing;

/// <summary>
/// The "analyze" section of a module or package file: { "analyze": { "configurationFile": "..." } }.
/// </summary>
public class AnalyzingOptions
{
    /// <summary>Full path; a relative value in the file is taken from the file's folder.</summary>
    public string? ConfigurationFile { get; set; }
}

public static class AnalyzeOptionReadingHelper
{
    /// <summary>Null when the file has no "analyze" object.</summary>
    public static AnalyzingOptions? GetAnalyzingOptionOrNull(JObject rootJObject, string path)
    {
        if (rootJObject[AnalyzingConsts.AnalyzingOptionProperty] is not JObject analyzeObject)
        {
            return null;
        }

        var configurationFile = analyzeObject[AnalyzingConsts.ConfigurationFileProperty]?.ToString();
        if (!string.IsNullOrWhiteSpace(configurationFile) && !Path.IsPathRooted(configurationFile))
        {
            configurationFile = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? "", configurationFile));
        }

        return new AnalyzingOptions { ConfigurationFile = configurationFile };
    }
}
