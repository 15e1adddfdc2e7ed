using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// A single application container that runs within a pod.
/// </summary>
public record V1Container
{
    /// <summary>
    /// name of the container, unique within the pod.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// env lists the environment variables set in the container.
    /// </summary>
    [JsonPropertyName("env")]
    public IList<V1EnvVar> Env { get; set; }
}
