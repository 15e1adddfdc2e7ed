/*
 * Sets one string value in a JSON file, addressed by a colon-separated key, creates any missing
 * intermediate objects and saves the whole file back.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Json;

public class JsonFileWriter : JsonFileManagerBase, IJsonFileWriter, ITransientDependency
{
    public async Task SetProperty(string filePath, string fullKey, string value)
    {
        Check.NotNullOrWhiteSpace(filePath, nameof(filePath));
        Check.NotNullOrWhiteSpace(fullKey, nameof(fullKey));
        Check.NotNullOrWhiteSpace(value, nameof(value));

        var jObject = await GetJsonObjectAsync(filePath);

        var current = jObject;

        // For example, "Auth:Jwt:Issuer" ensures the objects Auth and Auth.Jwt exist, then sets
        // Issuer. An existing key is removed and added again, so it ends up last among its
        // siblings and always holds a string.
        foreach (var key in fullKey.Split(':').SkipLast(1))
        {
            current = current.GetOrCreateProperty(key);
        }

        var lastKey = fullKey.Split(':').Last();
        if (current.ContainsKey(lastKey))
        {
            current.Remove(lastKey);
        }
        current.Add(lastKey, value);

        await SaveJsonObjectAsync(filePath, jObject);
    }
}
