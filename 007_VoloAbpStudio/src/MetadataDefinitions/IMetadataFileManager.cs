/*
 * Declares saving a MetadataInfo object as the global metadata.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.MetadataDefinitions
{
    public interface IMetadataFileManager
    {
        Task SaveGlobalAsync(MetadataInfo metadataInfo);
    }
}
