using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// Service is a named abstraction of a set of pods, with the ports it exposes.
/// </summary>
public record V1Service
{
    /// <summary>
    /// Standard object metadata.
    /// </summary>
    [JsonPropertyName("metadata")]
    public V1ObjectMeta Metadata { get; set; }

    /// <summary>
    /// spec is the desired behaviour of the service.
    /// </summary>
    [JsonPropertyName("spec")]
    public V1ServiceSpec Spec { get; set; }

    /// <summary>
    /// status is the most recently observed status of the service; the API ignores it on replace.
    /// </summary>
    [JsonPropertyName("status")]
    public V1ServiceStatus Status { get; set; }

    /// <summary>
    /// Fields this client does not name, kept so that a replace sends the object back whole.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> AdditionalProperties { get; set; }
}
