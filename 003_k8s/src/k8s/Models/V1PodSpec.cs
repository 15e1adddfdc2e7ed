using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// PodSpec is a description of a pod.
/// </summary>
public record V1PodSpec
{
    /// <summary>
    /// containers belonging to the pod.
    /// </summary>
    [JsonPropertyName("containers")]
    public IList<V1Container> Containers { get; set; }
}
