/*
 * Byte-backed secret scopes matching the loader's four scopes; default value 0 is Global.
 */
namespace Volo.Abp.Studio.Secrets;

public enum SecretLevel : byte
{
    Global,
    Solution,
    RunProfile,
    KubernetesProfile
}
