/*
 * Contract for saving SecretInfo at four scopes, global, solution, run profile and Kubernetes
 * profile, and for renaming run or Kubernetes profiles under a solution id.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Secrets;

public interface ISecretsFileManager
{
    Task SaveRunProfileSecretsAsync(string solutionId, string profileName, SecretInfo secrets);
    Task SaveKubernetesProfileSecretsAsync(string solutionId, string profileName, SecretInfo secrets);
    Task SaveSolutionSecretsAsync(string solutionId, SecretInfo secrets);
    /// <summary>
    /// Global secrets take neither a solution id nor a profile name.
    /// </summary>
    Task SaveGlobalSecretAsync(SecretInfo secrets);
    /// <summary>
    /// Renames take old and new profile names and carry no SecretInfo.
    /// </summary>
    Task UpdateKubernetesProfileNameAsync(string solutionId, string oldProfileName, string newProfileName);
    Task UpdateRunProfileNameAsync(string solutionId, string oldProfileName, string newProfileName);
}
