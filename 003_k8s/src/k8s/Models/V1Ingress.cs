using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// Ingress is a collection of rules that let inbound connections reach services.
/// </summary>
public record V1Ingress
{
    /// <summary>
    /// Standard object metadata.
    /// </summary>
    [JsonPropertyName("metadata")]
    public V1ObjectMeta Metadata { get; set; }

    /// <summary>
    /// status is the current state of the ingress.
    /// </summary>
    [JsonPropertyName("status")]
    public V1IngressStatus Status { get; set; }
}
