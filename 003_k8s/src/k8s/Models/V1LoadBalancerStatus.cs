using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// LoadBalancerStatus represents the status of a load balancer.
/// </summary>
public record V1LoadBalancerStatus
{
    /// <summary>
    /// ingress lists the points where traffic for the service enters.
    /// </summary>
    [JsonPropertyName("ingress")]
    public IList<V1LoadBalancerIngress> Ingress { get; set; }
}
