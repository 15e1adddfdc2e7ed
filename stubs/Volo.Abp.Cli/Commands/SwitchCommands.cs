// Stands in for the command-line host's "switch-to-preview", "switch-to-nightly" and
// "switch-to-stable" commands (namespace Volo.Abp.Cli.Commands). Their NuGet part: every "Volo."
// package reference in the project files under the folder (-sd/-d, else the current folder) gets the
// newest version the configured sources hold, pre-releases included for preview and nightly, stable
// only for stable. No source is added to any NuGet.Config.
using System.Xml.Linq;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Version;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public class SwitchToPreviewCommand : SwitchCommandBase
{
    public SwitchToPreviewCommand(PackageVersionCheckerService packageVersionCheckerService)
        : base(packageVersionCheckerService, includePreviews: true)
    {
    }
}

public class SwitchToNightlyCommand : SwitchCommandBase
{
    public SwitchToNightlyCommand(PackageVersionCheckerService packageVersionCheckerService)
        : base(packageVersionCheckerService, includePreviews: true)
    {
    }
}

public class SwitchToStableCommand : SwitchCommandBase
{
    public SwitchToStableCommand(PackageVersionCheckerService packageVersionCheckerService)
        : base(packageVersionCheckerService, includePreviews: false)
    {
    }
}

public abstract class SwitchCommandBase : ITransientDependency
{
    private readonly PackageVersionCheckerService _packageVersionCheckerService;
    private readonly bool _includePreviews;

    protected SwitchCommandBase(PackageVersionCheckerService packageVersionCheckerService, bool includePreviews)
    {
        _packageVersionCheckerService = packageVersionCheckerService;
        _includePreviews = includePreviews;
    }

    public Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var directory = commandLineArgs.Options.GetOrNull("sd", "solution-directory") ??
                        commandLineArgs.Options.GetOrNull("d", "directory") ??
                        Directory.GetCurrentDirectory();

        return VoloPackageReferences.SetVersionsAsync(directory, async id =>
            (await _packageVersionCheckerService.GetLatestVersionOrNullAsync(id, includeNightly: _includePreviews))?.Version.ToString());
    }
}

internal static class VoloPackageReferences
{
    /// <summary>
    /// Every PackageReference whose id starts with "Volo." in the project files under the folder gets
    /// the version that versionOf gives for its id (asked once per id); where it gives none, the
    /// reference is left as it is and a line says so. Prints each change.
    /// </summary>
    public static async Task SetVersionsAsync(string directory, Func<string, Task<string?>> versionOf)
    {
        var versions = new Dictionary<string, string?>();
        foreach (var projectFile in Directory.GetFiles(directory, "*.csproj", SearchOption.AllDirectories))
        {
            var document = XDocument.Load(projectFile, LoadOptions.PreserveWhitespace);
            var changed = false;
            foreach (var packageReference in document.Descendants("PackageReference"))
            {
                var packageName = packageReference.Attribute("Include")?.Value;
                var version = packageReference.Attribute("Version");
                if (packageName == null || version == null || !packageName.StartsWith("Volo."))
                {
                    continue;
                }

                if (!versions.TryGetValue(packageName, out var newVersion))
                {
                    versions[packageName] = newVersion = await versionOf(packageName);
                    if (newVersion == null)
                    {
                        Console.WriteLine($"{packageName} was not found in the package sources; its references are left as they are.");
                    }
                }

                if (newVersion != null && newVersion != version.Value)
                {
                    Console.WriteLine($"{projectFile}: {packageName} {version.Value} -> {newVersion}");
                    version.Value = newVersion;
                    changed = true;
                }
            }

            if (changed)
            {
                await File.WriteAllTextAsync(projectFile, document.ToString());
            }
        }
    }
}
