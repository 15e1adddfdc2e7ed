using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// IngressStatus describes the current state of an ingress.
/// </summary>
public record V1IngressStatus
{
    /// <summary>
    /// loadBalancer contains the current status of the load balancer.
    /// </summary>
    [JsonPropertyName("loadBalancer")]
    public V1IngressLoadBalancerStatus LoadBalancer { get; set; }
}
