/*
 * Declares connecting a Kubernetes profile to its cluster and disconnecting it, and intercepting a
 * service, named by context, namespace and service name, for an application path. Every call takes
 * a task id; intercepting and removing an interception share the same identifying arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Studio.Kubernetes.Client;
using Volo.Abp.Studio.Kubernetes.Profiles;

namespace Volo.Abp.Studio.Kubernetes.Tuneling;

public interface IKubernetesTunnelService
{
    Task ConnectAsync(KubernetesProfileInfo profile, Guid taskId, string solutionPath, CancellationToken cancellationToken);

    /// <summary>
    /// Close connection to the cluster
    /// </summary>
    Task DisconnectAsync(KubernetesProfileInfo profile, Guid taskId, CancellationToken cancellationToken = default);

    /// <summary>
    /// portMappings lists the ports used for the interception; removing an interception takes no
    /// mappings.
    /// </summary>
    Task InterceptServiceAsync(string serviceContext, string serviceNamespace, string serviceName, string applicationPath, List<KubernetesServicePortMappingInfo> portMappings, Guid taskId, CancellationToken cancellationToken = default);

    Task RemoveServiceInterceptionAsync(string serviceContext, string serviceNamespace, string serviceName, string applicationPath, Guid taskId, CancellationToken cancellationToken = default);
}
