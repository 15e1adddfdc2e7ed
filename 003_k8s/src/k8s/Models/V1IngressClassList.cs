using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// IngressClassList is a collection of ingress classes.
/// </summary>
public record V1IngressClassList
{
    /// <summary>
    /// items is the list of ingress classes.
    /// </summary>
    [JsonPropertyName("items")]
    public IList<V1IngressClass> Items { get; set; }
}
