using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Kubernetes.Helm;

/// <summary>
/// Finds Helm charts on disk: a folder holding a Chart.yaml is a chart named by its "name" value,
/// and the charts in its "charts" folder are its sub-charts.
/// </summary>
public class HelmChartManager : IHelmChartManager, ITransientDependency
{
    public IFileSystem FileSystem { get; set; } = null!;

    /// <summary>The top-level "key: value" lines of a Chart.yaml (given as the file or its folder).</summary>
    public async Task<Dictionary<string, string>> GetPropertiesAsync(string fileOrFolder)
    {
        var chartFile = FileSystem.Directory.Exists(fileOrFolder) ? Path.Combine(fileOrFolder, "Chart.yaml") : fileOrFolder;
        var properties = new Dictionary<string, string>();
        if (!FileSystem.File.Exists(chartFile))
        {
            return properties;
        }

        foreach (var line in await FileSystem.File.ReadAllLinesAsync(chartFile))
        {
            var separator = line.IndexOf(':');
            if (separator <= 0 || char.IsWhiteSpace(line[0]) || line.StartsWith('#'))
            {
                continue;
            }

            properties[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim().Trim('"', '\'');
        }

        return properties;
    }

    public async Task<HelmChartsInfo?> FindAsync(string folder)
    {
        var properties = await GetPropertiesAsync(folder);
        if (!properties.TryGetValue("name", out var name) || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var chart = new HelmChartsInfo(name, folder);
        var subChartsFolder = Path.Combine(folder, "charts");
        if (FileSystem.Directory.Exists(subChartsFolder))
        {
            foreach (var subFolder in FileSystem.Directory.GetDirectories(subChartsFolder))
            {
                if (await FindAsync(subFolder) is { } subChart)
                {
                    chart.Charts.Add(subChart);
                }
            }
        }

        return chart;
    }
}
