using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Kubernetes.Profiles;

namespace Volo.Abp.Studio.Kubernetes.Tuneling.Stock;

/// <summary>The profiles connected to in this process.</summary>
public class KubernetesConnectionStock : ISingletonDependency
{
    public List<KubernetesProfileInfo> Profiles { get; } = new();

    public void AddProfile(KubernetesProfileInfo profile)
    {
        RemoveProfile(profile);
        Profiles.Add(profile);
    }

    /// <summary>Matched by context and namespace, so a profile loaded again is the same connection.</summary>
    public void RemoveProfile(KubernetesProfileInfo profile)
    {
        Profiles.RemoveAll(x => x.Context == profile.Context && x.Namespace == profile.Namespace);
    }
}
