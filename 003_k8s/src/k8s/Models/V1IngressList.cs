using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// IngressList is a collection of ingresses.
/// </summary>
public record V1IngressList
{
    /// <summary>
    /// items is the list of ingresses.
    /// </summary>
    [JsonPropertyName("items")]
    public IList<V1Ingress> Items { get; set; }
}
