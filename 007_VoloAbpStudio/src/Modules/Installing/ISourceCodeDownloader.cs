/*
 * Transient-registered contract that downloads a named module's source code into a target folder;
 * version defaults to null and includeNightly to false.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modules.Installing;

public interface ISourceCodeDownloader : ITransientDependency
{
    Task DownloadSourceCodeAsync(
        string moduleName,
        string targetFolder,
        string version = null,
        bool includeNightly = false);
}
