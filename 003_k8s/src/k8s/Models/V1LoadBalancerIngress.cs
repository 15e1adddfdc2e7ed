using System.Text.Json.Serialization;

namespace k8s.Models;

/// <summary>
/// LoadBalancerIngress is one point where traffic for a service enters.
/// </summary>
public record V1LoadBalancerIngress
{
    /// <summary>
    /// ip is set for load balancers that are IP based.
    /// </summary>
    [JsonPropertyName("ip")]
    public string Ip { get; set; }

    /// <summary>
    /// hostname is set for load balancers that are DNS based.
    /// </summary>
    [JsonPropertyName("hostname")]
    public string Hostname { get; set; }
}
