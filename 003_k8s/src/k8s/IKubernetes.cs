using System;

namespace k8s;

/// <summary>
/// A client of one cluster's API, with its operations grouped by API group and version.
/// </summary>
public interface IKubernetes : IDisposable
{
    /// <summary>
    /// The core group (/api/v1): services and pods.
    /// </summary>
    ICoreV1Operations CoreV1 { get; }

    /// <summary>
    /// The networking.k8s.io/v1 group: ingresses and ingress classes.
    /// </summary>
    INetworkingV1Operations NetworkingV1 { get; }
}
