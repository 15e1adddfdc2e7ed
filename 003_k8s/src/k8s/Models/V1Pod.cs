using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// Pod is a collection of containers that run on a host.
/// </summary>
public record V1Pod
{
    /// <summary>
    /// Standard object metadata.
    /// </summary>
    [JsonPropertyName("metadata")]
    public V1ObjectMeta Metadata { get; set; }

    /// <summary>
    /// spec is the desired behaviour of the pod.
    /// </summary>
    [JsonPropertyName("spec")]
    public V1PodSpec Spec { get; set; }
}
