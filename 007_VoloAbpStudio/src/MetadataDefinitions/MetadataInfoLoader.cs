/*
 * Reads the "global" section of the metadata file into a MetadataInfo. It returns an empty one
 * when the file does not exist or the section is absent.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading.Tasks;
using Polly;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Json;

namespace Volo.Abp.Studio.MetadataDefinitions;

public class MetadataInfoLoader : JsonFileManagerBase, IMetadataInfoLoader, ITransientDependency
{
    public virtual async Task<MetadataInfo> LoadGlobalMetadataAsync()
    {
        var result = new MetadataInfo();

        var file = AbpStudioPaths.MetadataFile;

        if (!FileSystem.File.Exists(file))
        {
            return result;
        }
        
        var metadataObj = await GetJsonObjectAsync(file);
        var metadataProperty = metadataObj.GetOrCreateProperty("global");

        foreach (var settingToken in metadataProperty.Properties())
        {
            // Values are stored via ToString, so numbers or nested objects come back as their JSON
            // text rather than as typed values.
            result.Add(settingToken.Name, settingToken.Value.ToString());
        }

        return result;
    }
}
