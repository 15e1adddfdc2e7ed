using System.Collections.Generic;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Kubernetes.Tuneling.Stock;

/// <summary>A service of the cluster whose traffic is sent to a local application.</summary>
public class KubernetesInterceptionInfo
{
    public string ServiceContext { get; }

    public string ServiceNamespace { get; }

    public string ServiceName { get; }

    public string ApplicationPath { get; }

    public KubernetesInterceptionInfo(string serviceContext, string serviceNamespace, string serviceName, string applicationPath)
    {
        ServiceContext = serviceContext;
        ServiceNamespace = serviceNamespace;
        ServiceName = serviceName;
        ApplicationPath = applicationPath;
    }
}

/// <summary>The interceptions made in this process, so a disconnect can undo them.</summary>
public class KubernetesInterceptionStock : ISingletonDependency
{
    public List<KubernetesInterceptionInfo> Intercepts { get; } = new();

    /// <summary>A service is intercepted once: a new interception replaces an earlier one of the same service.</summary>
    public void AddInterception(KubernetesInterceptionInfo interception)
    {
        RemoveInterception(interception.ServiceNamespace, interception.ServiceName);
        Intercepts.Add(interception);
    }

    public void RemoveInterception(string serviceNamespace, string serviceName)
    {
        Intercepts.RemoveAll(x => x.ServiceNamespace == serviceNamespace && x.ServiceName == serviceName);
    }
}
