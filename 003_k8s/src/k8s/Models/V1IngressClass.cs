using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// IngressClass names the controller that implements an ingress.
/// </summary>
public record V1IngressClass
{
    /// <summary>
    /// Standard object metadata.
    /// </summary>
    [JsonPropertyName("metadata")]
    public V1ObjectMeta Metadata { get; set; }
}
