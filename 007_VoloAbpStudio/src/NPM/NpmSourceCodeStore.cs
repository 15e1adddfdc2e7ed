/*
 * Serves template files by passing every request and all its options unchanged to the
 * AltaTroSourceCodeStore it receives through its constructor and exposes as
 * DefaultSourceCodeStore; it does no work of its own.
 */
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.NPM;

public class NpmSourceCodeStore : ISourceCodeStore, ITransientDependency
{
    public AltaTroSourceCodeStore DefaultSourceCodeStore { get; }

    public NpmSourceCodeStore(AltaTroSourceCodeStore defaultSourceCodeStore)
    {
        DefaultSourceCodeStore = defaultSourceCodeStore;
    }

    public Task<TemplateFile> GetAsync(string name, string type, string? version = null, string? templateSource = null,
        bool includePreReleases = false, bool skipCache = false, bool trustUserVersion = false)
    {
        return DefaultSourceCodeStore.GetAsync(name, type, version, templateSource, includePreReleases, skipCache,
            trustUserVersion);
    }
}
