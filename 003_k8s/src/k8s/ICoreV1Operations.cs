using System.Threading;
using System.Threading.Tasks;
using k8s.Models;

namespace k8s;

/// <summary>
/// Operations of the core API group. Each throws a KubernetesApiException when the server does not
/// answer with success.
/// </summary>
public interface ICoreV1Operations
{
    /// <summary>
    /// Lists the services of a namespace.
    /// </summary>
    Task<V1ServiceList> ListNamespacedServiceAsync(string namespaceParameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads one service of a namespace.
    /// </summary>
    Task<V1Service> ReadNamespacedServiceAsync(string name, string namespaceParameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces a service with the given body and returns the service as the server stored it.
    /// </summary>
    Task<V1Service> ReplaceNamespacedServiceAsync(V1Service body, string name, string namespaceParameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the pods of a namespace, only those whose labels match labelSelector (such as
    /// "app=web") when it is given.
    /// </summary>
    Task<V1PodList> ListNamespacedPodAsync(string namespaceParameter, string labelSelector = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a pod and returns it as the server last held it.
    /// </summary>
    Task<V1Pod> DeleteNamespacedPodAsync(string name, string namespaceParameter, CancellationToken cancellationToken = default);
}
