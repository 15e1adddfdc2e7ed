using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// IngressLoadBalancerIngress is one point where traffic for an ingress enters.
/// </summary>
public record V1IngressLoadBalancerIngress
{
    /// <summary>
    /// ip is set for load balancers that are IP based.
    /// </summary>
    [JsonPropertyName("ip")]
    public string Ip { get; set; }
}
