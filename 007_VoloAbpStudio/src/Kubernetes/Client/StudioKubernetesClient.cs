/*
 * Reads Kubernetes data for a profile. CreateAsync builds a client for a named kubeconfig context,
 * and GetServicesAsync uses it to list a namespace's services with their ports. GetContextsAsync
 * lists the context names. Nothing is cached, so each call reads the config again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using k8s;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Kubernetes.Profiles;

namespace Volo.Abp.Studio.Kubernetes.Client;

/// <summary>
/// Talks to the clusters of the user's kubeconfig (KUBECONFIG, else ~/.kube/config) through the
/// k8s client.
/// </summary>
public class StudioKubernetesClient : IKubernetesClient, ITransientDependency
{
    public Task<k8s.Kubernetes> CreateAsync(string context)
    {
        return Task.FromResult(new k8s.Kubernetes(KubernetesClientConfiguration.BuildConfigFromConfigFile(currentContext: context)));
    }

    /// <summary>The services of the profile's namespace, each with its ports.</summary>
    public async Task<IList<KubernetesServiceInfo>> GetServicesAsync(KubernetesProfileInfo profile)
    {
        // Each call creates its own client and disposes it when the method ends.
        using var client = await CreateAsync(profile.Context);
        var services = await client.CoreV1.ListNamespacedServiceAsync(profile.Namespace);

        // Null item or port lists become empty lists, so a service without ports gets an empty
        // PortMappings rather than null.
        return (services.Items ?? new List<k8s.Models.V1Service>())
            .Select(service => new KubernetesServiceInfo
            {
                Name = service.Metadata.Name,
                PortMappings = (service.Spec?.Ports ?? new List<k8s.Models.V1ServicePort>())
                    .Select(port => new KubernetesServicePortMappingInfo(port.Port))
                    .ToList()
            })
            .ToList<KubernetesServiceInfo>();
    }

    public Task<IList<string>> GetContextsAsync()
    {
        // The config is loaded synchronously, and Task.FromResult only wraps the finished list.
        IList<string> contexts = (KubernetesClientConfiguration.LoadKubeConfig().Contexts ?? new List<k8s.KubeConfigModels.Context>())
            .Select(context => context.Name)
            .ToList();
        return Task.FromResult(contexts);
    }
}
