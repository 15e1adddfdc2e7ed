/*
 * Describes a Kubernetes service by its name and the list of port mappings it exposes.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Kubernetes.Client;

public class KubernetesServiceInfo
{
    public string Name { get; set; }

    public List<KubernetesServicePortMappingInfo> PortMappings { get; set; }
}
