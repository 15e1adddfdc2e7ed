using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// ServiceList holds a list of services.
/// </summary>
public record V1ServiceList
{
    /// <summary>
    /// items is the list of services.
    /// </summary>
    [JsonPropertyName("items")]
    public IList<V1Service> Items { get; set; }
}
