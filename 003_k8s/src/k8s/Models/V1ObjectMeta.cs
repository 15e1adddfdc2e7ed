using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// ObjectMeta is the metadata that all persisted resources have.
/// </summary>
public record V1ObjectMeta
{
    /// <summary>
    /// name is unique within a namespace.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// namespace of the object; empty for cluster-scoped objects.
    /// </summary>
    [JsonPropertyName("namespace")]
    public string NamespaceProperty { get; set; }

    /// <summary>
    /// Fields this client does not name, kept so that a replace sends the object back whole.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> AdditionalProperties { get; set; }
}
