// Stands in for the command-line host's "install-libs" service (namespace Volo.Abp.Cli.LIbs). The
// host's client-side library installer is not rebuilt: this plain stand-in names the projects it would
// install into and installs nothing.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.LIbs;

public interface IInstallLibsService
{
    Task InstallLibsAsync(string directory);
}

public class InstallLibsService : IInstallLibsService, ITransientDependency
{
    public Task InstallLibsAsync(string directory)
    {
        var projects = Directory.Exists(directory)
            ? Directory.GetFiles(directory, "package.json", SearchOption.AllDirectories)
                .Where(p => !p.Contains(Path.DirectorySeparatorChar + "node_modules" + Path.DirectorySeparatorChar))
                .Select(Path.GetDirectoryName)
                .ToList()
            : new List<string?>();

        Console.WriteLine(projects.Count == 0
            ? $"install-libs: no package.json under '{directory}'."
            : $"install-libs: would install the client-side libraries of {string.Join(", ", projects)}; " +
              "the library installer of the command-line host is not available here, so nothing was installed.");

        return Task.CompletedTask;
    }
}
