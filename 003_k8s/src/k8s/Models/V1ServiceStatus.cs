using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// ServiceStatus represents the current status of a service.
/// </summary>
public record V1ServiceStatus
{
    /// <summary>
    /// loadBalancer contains the current status of the load balancer, if one is present.
    /// </summary>
    [JsonPropertyName("loadBalancer")]
    public V1LoadBalancerStatus LoadBalancer { get; set; }
}
