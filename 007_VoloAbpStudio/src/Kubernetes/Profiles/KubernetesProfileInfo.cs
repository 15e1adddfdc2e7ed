using Volo.Abp.Studio.MetadataDefinitions;

namespace Volo.Abp.Studio.Kubernetes.Profiles;

/// <summary>
/// A Kubernetes profile of a solution (a *.abpk8s.json file): the kubeconfig context and the
/// namespace to connect to, with its metadata. A profile made from command-line options has no
/// name or path.
/// </summary>
public class KubernetesProfileInfo
{
    public string? Name { get; }

    public string? Path { get; }

    public string Context { get; set; } = null!;

    public string Namespace { get; set; } = null!;

    /// <summary>The namespace before a user suffix was appended to Namespace; empty when none was.</summary>
    public string? BaseNamespace { get; set; }

    public MetadataInfo Metadata { get; set; } = new();

    public KubernetesProfileInfo(string? name, string? path)
    {
        Name = name;
        Path = path;
    }
}
