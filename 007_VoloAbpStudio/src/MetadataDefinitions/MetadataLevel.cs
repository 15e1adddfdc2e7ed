/*
 * Byte-sized scope for metadata: global, solution, run profile or Kubernetes profile.
 */
namespace Volo.Abp.Studio.MetadataDefinitions
{
    public enum MetadataLevel : byte
    {
        Global,
        Solution,
        RunProfile,
        KubernetesProfile,
    }
}
