using System.Collections.Generic;
using Volo.Abp.Studio.Collections;

namespace Volo.Abp.Studio.Kubernetes.Helm;

/// <summary>A Helm chart of a solution: its name, folder, sub-charts, metadata and the services it deploys.</summary>
public class HelmChartsInfo
{
    public string Name { get; set; }

    public string Path { get; set; }

    public List<HelmChartsInfo> Charts { get; } = new();

    public HelmChartMetadataInfo Metadata { get; } = new();

    public List<string> Services { get; } = new();

    public HelmChartsInfo(string name, string path)
    {
        Name = name;
        Path = path;
    }
}

public class HelmChartMetadataInfo : DictionaryBasedObject
{
}

/// <summary>The "helm" section of a solution file.</summary>
public class SolutionHelmInfo
{
    public List<HelmChartsInfo> Charts { get; } = new();
}
