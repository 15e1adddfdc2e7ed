using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// PodList is a list of pods.
/// </summary>
public record V1PodList
{
    /// <summary>
    /// items is the list of pods.
    /// </summary>
    [JsonPropertyName("items")]
    public IList<V1Pod> Items { get; set; }
}
