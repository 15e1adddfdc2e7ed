/*
 * Immutable pair of an address and an optional host name.
 */
namespace Volo.Abp.Studio.Kubernetes.Tuneling;

public record HostsFileRecord(string Ip, string? Name = null);
