/*
 * Locates a project's launchSettings.json and extracts the first applicationUrl by scanning text
 * lines rather than parsing JSON.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using System.IO;
using Volo.Abp.Studio.Json;

namespace Volo.Abp.Studio.Packages.Modifying;

public class LaunchSettingsFileManager : JsonFileManagerBase, ITransientDependency, ILaunchSettingsFileManager
{
    public async Task<string> FindLaunchUrlAsync(string path)
    {
        // This check is case-sensitive. A path such as "src/App" becomes
        // "src/App/Properties/launchSettings.json".
        if (!path.EndsWith("launchSettings.json"))
        {
            path = FileSystem.Path.Combine(path, "Properties", "launchSettings.json");
        }

        if (!FileSystem.File.Exists(path))
        {
            return null;
        }

        var content = await FileSystem.File.ReadAllTextAsync(path);
        var urlLine = content.NormalizeLineEndings().SplitToLines().FirstOrDefault(l => l.Contains("applicationUrl"));
        return urlLine?.Split(" ", System.StringSplitOptions.RemoveEmptyEntries).Last().TrimEnd(',').Trim('"');
    }
}
