/*
 * Writes the "global" section of the Studio metadata JSON file, first creating the file (and its
 * folder) holding an empty object if needed. The section is fully replaced by the non-null entries
 * of the given MetadataInfo. It is removed altogether when none remain, while other top-level
 * properties of the loaded object are written back as they are.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Polly;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Json;
using Volo.Abp.Threading;

namespace Volo.Abp.Studio.MetadataDefinitions
{
    public class MetadataFileManager : JsonFileManagerBase, IMetadataFileManager, ITransientDependency
    {
        public virtual async Task SaveGlobalAsync(MetadataInfo metadataInfo)
        {
            Check.NotNull(metadataInfo, nameof(metadataInfo));

            await EnsureFileExistAsync();
            
            var rootObj = await GetJsonObjectAsync(AbpStudioPaths.MetadataFile);
            var settingsObj = rootObj.GetOrCreateProperty("global");
            // Clearing first makes this a replace, not a merge: keys missing from metadataInfo
            // disappear from the file.
            settingsObj.RemoveAll();

            foreach (var setting in metadataInfo.Where(m => m.Value != null))
            {
                settingsObj[setting.Key] = setting.Value;
            }

            if (settingsObj.Count == 0)
            {
                // An empty section is dropped rather than saved as {}. For example, if every value
                // is null, the file ends up with no "global" key.
                rootObj.Property("global").Remove();
            }

            await SaveJsonObjectAsync(AbpStudioPaths.MetadataFile, rootObj);            
        }
        
        protected virtual async Task EnsureFileExistAsync()
        {
            if (!FileSystem.File.Exists(AbpStudioPaths.MetadataFile))
            {
                if (!FileSystem.Directory.Exists(FileSystem.Path.GetDirectoryName(AbpStudioPaths.MetadataFile)))
                {
                    FileSystem.Directory.CreateDirectory(FileSystem.Path.GetDirectoryName(AbpStudioPaths.MetadataFile));
                }

                await FileSystem.File.WriteAllTextAsync(AbpStudioPaths.MetadataFile, "{}");
            }
        }
    }
}
