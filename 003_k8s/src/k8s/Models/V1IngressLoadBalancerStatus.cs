using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// IngressLoadBalancerStatus represents the status of a load balancer.
/// </summary>
public record V1IngressLoadBalancerStatus
{
    /// <summary>
    /// ingress lists the points where traffic for the ingress enters.
    /// </summary>
    [JsonPropertyName("ingress")]
    public IList<V1IngressLoadBalancerIngress> Ingress { get; set; }
}
