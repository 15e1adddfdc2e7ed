/*
 * Reports the running CLI version and whether NuGet has a newer stable release, printing an update
 * command suited to how the tool was installed. CheckNewVersionAsync reads the version from the
 * assembly when none is given and asks TryGetNewVersionAsync for a newer one. It then derives the
 * install folder from the assembly location to choose between a global update and a tool-path
 * update.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using NuGet.Versioning;
using Spectre.Console;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Nuget;

namespace Volo.Abp.Studio.Cli.Version;

public class StudioCliVersionService : ITransientDependency
{
    protected virtual string PackageId => "Volo.Abp.Studio.Cli";

    protected virtual ICmdHelper CmdHelper { get; }
    protected virtual NugetPackageManager NugetPackageManager { get; }
    
    public StudioCliVersionService(ICmdHelper cmdHelper, NugetPackageManager nugetPackageManager)
    {
        CmdHelper = cmdHelper;
        NugetPackageManager = nugetPackageManager;
    }

    public virtual async Task<SemanticVersion> GetCurrentVersionAsync()
    {
        return SemanticVersion.Parse(
            Assembly
                .GetExecutingAssembly()
                .GetCustomAttribute<AssemblyFileVersionAttribute>()!
                .Version.Split('.').Take(3)
                .JoinAsString(".")
        );
    }

    public virtual async Task CheckNewVersionAsync(SemanticVersion? currentVersion = null, bool warnLatestInfo = false)
    {
        if (currentVersion == null)
        {
            currentVersion = await GetCurrentVersionAsync();
        }

        AnsiConsole.MarkupLine($"[bold white]:pushpin: ABP CLI {currentVersion}[/]");

        var latestVersion = await TryGetNewVersionAsync(currentVersion);
        if (latestVersion != null)
        {
            var assembly = typeof(StudioCliService).Assembly;
            var toolPath = GetToolPath(assembly);

            var toolPathCommand = IsGlobalTool(toolPath)
                ? "-g"
                : $"--tool-path {toolPath}";

            AnsiConsole.MarkupLine($"[bold white]:pushpin: A newer version of the ABP CLI is available:[/] [bold orange1]{latestVersion}[/]");
            AnsiConsole.MarkupLine($"[bold white]:upwards_button: dotnet tool update {toolPathCommand} {PackageId}[/]");
        }
        else if (warnLatestInfo)
        {
            AnsiConsole.MarkupLine("[bold white]:pushpin: You are using the latest ABP CLI.[/]");
        }
    }
    
    public virtual async Task<SemanticVersion?> TryGetNewVersionAsync(SemanticVersion? currentVersion = null)
    {
        if (currentVersion == null)
        {
            currentVersion = await GetCurrentVersionAsync();
        }

        var latestVersion = await NugetPackageManager.GetLatestVersionAsync(
            PackageId, 
            includeNightly: false, 
            includeReleaseCandidates: false
        );
        
        // Returns null when the latest stable version on the feed is not higher than the current
        // one, for example 1.2.3 against 1.2.3. Nightly and release-candidate builds are excluded
        // from the lookup.
        return latestVersion <= currentVersion ? null : latestVersion;
    }
    
    protected virtual string? GetToolPath(Assembly assembly)
    {
        if (assembly.Location.Contains(".store"))
        {
            // Keeps the path up to, but not including, the first .store segment, so
            // /home/u/.dotnet/tools/.store/pkg/... yields /home/u/.dotnet/tools/.
            return assembly.Location[..assembly.Location.IndexOf(".store", StringComparison.Ordinal)];
        }

        return null;
    }

    protected virtual bool IsGlobalTool(string? toolPath)
    {
        if (toolPath.IsNullOrWhiteSpace())
        {
            return false;
        }

        // Compares the path exactly against the expanded default global tool folders, including
        // the trailing separator. A blank path or any other folder yields false, which selects the
        // --tool-path form.
        return new[] { "%USERPROFILE%\\.dotnet\\tools\\", "%HOME%/.dotnet/tools/", }
            .Select(Environment.ExpandEnvironmentVariables)
            .Contains(toolPath);
    }
}
