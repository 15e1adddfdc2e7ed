/*
 * Creates, edits and moves Kubernetes profile files as JSON trees. Each method reads the file
 * through the base class, changes one part of the object and writes the whole object back. The
 * connection is kept under the key in ConfigProperty, which KubernetesProfileInfoLoader also
 * reads, so this writer and that reader stay in step.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.MetadataDefinitions;

namespace Volo.Abp.Studio.Kubernetes.Profiles;

/// <summary>Writes the profile files that KubernetesProfileInfoLoader reads.</summary>
public class KubernetesProfileFileManager : JsonFileManagerBase, ITransientDependency
{
    /// <summary>
    /// Holds the context and namespace. The loader reads the same constant, so changing it changes
    /// both the writer and the reader.
    /// </summary>
    public const string ConfigProperty = "k8sConfig";

    public async Task CreateEmptyAsync(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        // An existing file is never overwritten, and the exception is logged at Information level.
        if (FileSystem.File.Exists(path))
        {
            throw new AbpStudioException("AbpStudio:K8sProfileAlreadyExistsInThePath", logLevel: LogLevel.Information)
                .WithData("Path", path);
        }

        await SaveJsonObjectAsync(path, new JObject());
    }

    /// <summary>
    /// Same as UpdateConfigAsync: only the context and namespace are set, and any other content of
    /// the file is kept.
    /// </summary>
    public async Task CreateConfigAsync(string path, string context, string @namespace)
    {
        await UpdateConfigAsync(path, context, @namespace);
    }

    public async Task UpdateConfigAsync(string path, string context, string @namespace)
    {
        var rootObject = await GetJsonObjectAsync(path);
        var configObject = rootObject.GetOrCreateProperty(ConfigProperty);
        configObject["context"] = context;
        configObject["namespace"] = @namespace;
        await SaveJsonObjectAsync(path, rootObject);
    }

    /// <summary>The metadata object gets exactly the given entries.</summary>
    public async Task UpdateMetadataAsync(string path, MetadataInfo metadata)
    {
        var rootObject = await GetJsonObjectAsync(path);
        // Replaces the whole metadata object, so keys missing from the argument are dropped. An
        // empty MetadataInfo writes {}.
        rootObject["metadata"] = new JObject(metadata.Select(x => new JProperty(x.Key, x.Value)));
        await SaveJsonObjectAsync(path, rootObject);
    }

    public async Task MoveAsync(string oldPath, string newPath)
    {
        if (FileSystem.File.Exists(newPath))
        {
            throw new AbpStudioException("AbpStudio:K8sProfileAlreadyExistsInThePath", logLevel: LogLevel.Information)
                .WithData("Path", newPath);
        }

        // The new file is written before the old one is deleted, so a failed write leaves the old
        // profile in place.
        var rootObject = await GetJsonObjectAsync(oldPath);
        await SaveJsonObjectAsync(newPath, rootObject);
        FileSystem.File.Delete(oldPath);
    }
}
