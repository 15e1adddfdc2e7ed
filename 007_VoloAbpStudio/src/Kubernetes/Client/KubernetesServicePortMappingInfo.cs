/*
 * Pairs a service's internal port with a host port. The one-argument form maps a port to itself,
 * for example 80 to 80, while the two-argument form overrides the host port.
 */
namespace Volo.Abp.Studio.Kubernetes.Client;

public class KubernetesServicePortMappingInfo(int internalPort)
{
    public int InternalPort { get; set; } = internalPort;
    public int HostPort { get; set; } = internalPort;

    public KubernetesServicePortMappingInfo(int internalPort, int hostPort)
        : this(internalPort)
    {
        HostPort = hostPort;
    }
}
