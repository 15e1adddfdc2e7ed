/*
 * Declares Kubernetes access: listing contexts, creating a k8s client for one context, and listing
 * the services that a profile refers to.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Kubernetes.Profiles;

namespace Volo.Abp.Studio.Kubernetes.Client;

public interface IKubernetesClient
{
    Task<k8s.Kubernetes> CreateAsync(string context);
    
    Task<IList<KubernetesServiceInfo>> GetServicesAsync(KubernetesProfileInfo profile);
    
    Task<IList<string>> GetContextsAsync();
}
