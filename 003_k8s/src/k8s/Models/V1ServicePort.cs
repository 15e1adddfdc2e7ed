using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// ServicePort contains information on a service's port.
/// </summary>
public record V1ServicePort
{
    /// <summary>
    /// port exposed by the service.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; }

    /// <summary>
    /// Fields this client does not name, kept so that a replace sends the object back whole.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> AdditionalProperties { get; set; }
}
