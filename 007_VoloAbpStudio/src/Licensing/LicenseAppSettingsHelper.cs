/*
 * Reads and writes flat string settings in the Studio app-settings JSON file. A write loads the
 * whole file, or an empty object when the file is absent or fails to parse. It then overwrites
 * only the given keys and saves the result indented, so keys it was not given are kept. A read
 * deserializes the whole file into a string dictionary.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Licensing;

public class LicenseAppSettingsHelper : ITransientDependency
{
    public async Task SetAppSettingValueAsync(string key, string value)
    {
        await SetAppSettingValuesAsync(new Dictionary<string, string>
        {
            [key] = value
        });
    }

    /// <summary>
    /// Keys already in the file are replaced by the new values, not merged with them, and keys not
    /// in keyValues are written back unchanged.
    /// </summary>
    public async Task SetAppSettingValuesAsync(Dictionary<string, string> keyValues)
    {
        var json = "{}";
        if (File.Exists(AbpStudioPaths.AppSettingsFile))
        {
            json = await File.ReadAllTextAsync(AbpStudioPaths.AppSettingsFile);
        }

        dynamic jObject;
        
        try
        {
            jObject = JsonConvert.DeserializeObject<JObject>(json);
        }
        catch (System.Exception)
        {
            // Malformed content is thrown away here, so the write below keeps none of the keys
            // that were in the file before.
            jObject = JsonConvert.DeserializeObject<JObject>("{}");
        }

        foreach (var keyValue in keyValues)
        {
            jObject[keyValue.Key] = keyValue.Value;
        }
        
        var newJson = JsonConvert.SerializeObject(jObject, Formatting.Indented);

        await File.WriteAllTextAsync(AbpStudioPaths.AppSettingsFile, newJson);
    }

    public Dictionary<string, string> GetAppSettingValues()
    {
        if (File.Exists(AbpStudioPaths.AppSettingsFile) is false)
        {
            return new Dictionary<string, string>();
        }

        var fileContent = File.ReadAllText(AbpStudioPaths.AppSettingsFile);
        // A file holding the JSON literal null deserializes to null, which is turned into an empty
        // dictionary.
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent) ?? new();
    }
}
