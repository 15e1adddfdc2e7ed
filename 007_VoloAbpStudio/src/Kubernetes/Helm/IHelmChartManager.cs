/*
 * Declares reading Helm properties as string pairs and finding chart info in a folder, which may
 * be null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Kubernetes.Helm;

public interface IHelmChartManager
{
    Task<Dictionary<string, string>> GetPropertiesAsync(string fileOrFolder);

    Task<HelmChartsInfo?> FindAsync(string folder);
}
