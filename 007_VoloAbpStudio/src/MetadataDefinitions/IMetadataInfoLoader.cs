/*
 * Declares loading the global metadata and holds a constant suffix for Kubernetes users.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.MetadataDefinitions;

public interface IMetadataInfoLoader
{
    const string KubernetesUserSuffix = "k8ssuffix";

    Task<MetadataInfo> LoadGlobalMetadataAsync();
}
