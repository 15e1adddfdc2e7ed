/*
 * Turns a profile file into a KubernetesProfileInfo, reading the connection under the same
 * ConfigProperty key that KubernetesProfileFileManager writes.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Json;

namespace Volo.Abp.Studio.Kubernetes.Profiles;

/// <summary>
/// Reads a profile file: { "k8sConfig": { "context": ..., "namespace": ... }, "metadata": { ... } }.
/// </summary>
public class KubernetesProfileInfoLoader : JsonFileManagerBase, ITransientDependency
{
    public async Task<KubernetesProfileInfo> LoadAsync(string name, string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        var rootObject = await GetJsonObjectAsync(path);
        // A missing k8sConfig, context or namespace leaves that value null, despite the
        // non-nullable properties.
        var profile = new KubernetesProfileInfo(name, path)
        {
            Context = rootObject[KubernetesProfileFileManager.ConfigProperty]?["context"]?.ToString()!,
            Namespace = rootObject[KubernetesProfileFileManager.ConfigProperty]?["namespace"]?.ToString()!
        };

        if (rootObject["metadata"] is JObject metadata)
        {
            foreach (var property in metadata.Properties())
            {
                // Each value is stored as its JSON text, so a number or object becomes a string.
                profile.Metadata[property.Name] = property.Value.ToString();
            }
        }

        return profile;
    }
}
