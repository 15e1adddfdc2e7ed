using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// StorageHealth holds the health of one storage provider present on the node.
/// </summary>
public record V1StorageHealth
{
    /// <summary>
    /// name of the storage provider (CSI driver).
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// abnormal is true when the storage provider is not healthy.
    /// </summary>
    [JsonPropertyName("abnormal")]
    public bool? Abnormal { get; set; }

    /// <summary>
    /// message describes the health state.
    /// </summary>
    [JsonPropertyName("message")]
    public string Message { get; set; }
}
