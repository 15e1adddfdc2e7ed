using System.Threading;
using System.Threading.Tasks;
using k8s.Models;

namespace k8s;

/// <summary>
/// Operations of the networking.k8s.io/v1 API group. Each throws a KubernetesApiException when the
/// server does not answer with success.
/// </summary>
public interface INetworkingV1Operations
{
    /// <summary>
    /// Lists the ingresses of a namespace.
    /// </summary>
    Task<V1IngressList> ListNamespacedIngressAsync(string namespaceParameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the ingress classes of the cluster.
    /// </summary>
    Task<V1IngressClassList> ListIngressClassAsync(CancellationToken cancellationToken = default);
}
