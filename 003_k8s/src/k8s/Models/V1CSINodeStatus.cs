using k8s.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// CSINodeStatus holds information about the status of a storage provider.
/// </summary>
public record V1CSINodeStatus
{
    /// <summary>
    /// storageHealth is the health of storage providers present on the node.
    /// </summary>
    [JsonPropertyName("storageHealth")]
    public IList<V1StorageHealth> StorageHealth { get; set; }
}
