using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// ServiceSpec describes the attributes that a user creates on a service.
/// </summary>
public record V1ServiceSpec
{
    /// <summary>
    /// type is ClusterIP, NodePort, LoadBalancer or ExternalName.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }

    /// <summary>
    /// selector routes traffic to the pods whose labels match these keys and values.
    /// </summary>
    [JsonPropertyName("selector")]
    public IDictionary<string, string> Selector { get; set; }

    /// <summary>
    /// ports exposed by the service.
    /// </summary>
    [JsonPropertyName("ports")]
    public IList<V1ServicePort> Ports { get; set; }

    /// <summary>
    /// clusterIP is the IP address of the service inside the cluster.
    /// </summary>
    [JsonPropertyName("clusterIP")]
    public string ClusterIP { get; set; }

    /// <summary>
    /// Fields this client does not name, kept so that a replace sends the object back whole.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> AdditionalProperties { get; set; }
}
