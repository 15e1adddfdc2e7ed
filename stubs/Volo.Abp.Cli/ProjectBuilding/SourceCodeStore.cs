// Stands in for the command-line host's source code stores (namespace Volo.Abp.Cli.ProjectBuilding).
// The maker's template download server can't be reached and is not rebuilt: AltaTroSourceCodeStore
// refuses every request with a usage error.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.ProjectBuilding;

public interface ISourceCodeStore
{
    Task<TemplateFile> GetAsync(string name, string type, string? version = null, string? templateSource = null,
        bool includePreReleases = false, bool skipCache = false, bool trustUserVersion = false);
}

public class TemplateFile
{
    public byte[] FileBytes { get; }

    public string Version { get; }

    public TemplateFile(byte[] fileBytes, string version)
    {
        FileBytes = fileBytes;
        Version = version;
    }
}

public class AltaTroSourceCodeStore : ISourceCodeStore, ITransientDependency
{
    public Task<TemplateFile> GetAsync(string name, string type, string? version = null, string? templateSource = null,
        bool includePreReleases = false, bool skipCache = false, bool trustUserVersion = false)
    {
        throw new CliUsageException($"The source code of '{name}' can't be downloaded: the template server of the command-line host is not available here.");
    }
}
