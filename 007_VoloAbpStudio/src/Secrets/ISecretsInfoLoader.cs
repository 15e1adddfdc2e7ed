/*
 * Contract for loading secrets per scope and for reading one secret value by key at a SecretLevel.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Secrets;

public interface ISecretsInfoLoader
{
    public Task<SolutionSecretsInfo> LoadSecretsAsync(string solutionId);
    
    public Task<SecretInfo> LoadGlobalSecretsAsync();

    public Task<SecretInfo> LoadRunProfileSecretsAsync(string solutionId, string profileName);

    public Task<SecretInfo> LoadKubernetesProfileSecretsAsync(string solutionId, string profileName);

    /// <summary>
    /// solutionId and profileName default to null; the global loader above takes neither.
    /// </summary>
    public Task<string> GetSecretAsCalculatedAsync(SecretLevel level, string key, string solutionId = null, string profileName = null);
}
