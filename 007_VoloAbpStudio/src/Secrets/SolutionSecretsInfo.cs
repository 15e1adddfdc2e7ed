/*
 * Holds the four decrypted secret groups for one solution; each starts as an empty map, so loaders
 * can add to it directly.
 */
namespace Volo.Abp.Studio.Secrets;

public class SolutionSecretsInfo
{
    public SecretInfo GlobalSecrets { get; set; } = new SecretInfo();
    public SecretInfo SolutionSecrets { get; set; } = new SecretInfo();
    public ProfileSecretsInfo RunProfileSecrets { get; set; } = new ProfileSecretsInfo();
    public ProfileSecretsInfo KubernetesProfileSecrets { get; set; } = new ProfileSecretsInfo();
}
