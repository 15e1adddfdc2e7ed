using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NuGet.Packaging;
using NuGet.Versioning;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.NuGet;

namespace Volo.Abp.Studio.Nuget;

/// <summary>
/// Gets packages through NugetPackageManager into NuGet's global packages folder and hands out
/// their paths: the extracted package folder, or the zip of a module's source code that its
/// "&lt;module&gt;.SourceCode" package holds.
/// </summary>
public class NugetSourceCodeStore : INugetSourceCodeStore, ISourceCodeStore, ITransientDependency
{
    private readonly INugetPackageManager _nugetPackageManager;

    public NugetSourceCodeStore(INugetPackageManager nugetPackageManager)
    {
        _nugetPackageManager = nugetPackageManager;
    }

    /// <summary>The first .zip file of the "&lt;name&gt;.SourceCode" package.</summary>
    public async Task<string> GetSourceCodePathAsync(string name, string? version = null, bool includeNightly = false)
    {
        var packageId = name + ".SourceCode";
        version ??= (await _nugetPackageManager.GetLatestVersionAsync(packageId, includeNightly)).ToNormalizedString();

        var packagePath = await GetContentsPathAsync(packageId, version)
                          ?? throw new AbpStudioException("AbpStudio:NugetPackageNotFound", logLevel: LogLevel.Information)
                              .WithData("PackageId", packageId)
                              .WithData("Version", version);

        return Directory.GetFiles(packagePath, "*.zip", SearchOption.AllDirectories).FirstOrDefault()
               ?? throw new AbpStudioException("AbpStudio:SourceCodeNotFoundInPackage", logLevel: LogLevel.Information)
                   .WithData("PackageId", packageId)
                   .WithData("Version", version);
    }

    /// <summary>
    /// The folder the package is extracted to (downloaded first when it is not there yet); null
    /// when no source has the package.
    /// </summary>
    public async Task<string?> GetContentsPathAsync(string packageId, string? version = null)
    {
        try
        {
            version ??= (await _nugetPackageManager.GetLatestVersionAsync(packageId)).ToNormalizedString();

            var packagePath = new VersionFolderPathResolver(NuGetExtensions.GetLocalCachePath())
                .GetInstallPath(packageId, new NuGetVersion(version));

            if (!Directory.Exists(packagePath))
            {
                await _nugetPackageManager.DownloadAsync(packageId, version);
            }

            return Directory.Exists(packagePath) ? packagePath : null;
        }
        catch (AbpStudioException)
        {
            return null;
        }
    }

    public async Task<TemplateFile> GetAsync(string name, string type, string? version = null, string? templateSource = null,
        bool includePreReleases = false, bool skipCache = false, bool trustUserVersion = false)
    {
        version ??= (await _nugetPackageManager.GetLatestVersionAsync(name + ".SourceCode", includePreReleases)).ToNormalizedString();
        var sourceCodePath = await GetSourceCodePathAsync(name, version, includePreReleases);
        return new TemplateFile(await File.ReadAllBytesAsync(sourceCodePath), version);
    }
}
