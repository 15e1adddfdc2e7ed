/*
 * Deletes one entry from the dependencies object of package.json in the given folder and writes
 * the file back indented. Then, unless skipInstallingLibs is set, it runs IInstallLibsService on
 * that folder.
 */
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.Cli.ProjectModification;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modifying;

/// <summary>
/// Removes an npm package from a project's package.json, the reverse of the host's
/// ProjectNpmPackageAdder.AddMvcPackageAsync.
/// </summary>
public class StudioProjectNpmPackageManager : ITransientDependency
{
    private readonly IInstallLibsService _installLibsService;

    public IFileSystem FileSystem { get; set; } = null!;

    public StudioProjectNpmPackageManager(IInstallLibsService installLibsService)
    {
        _installLibsService = installLibsService;
    }

    /// <summary>A project without a package.json, or without the package, is left alone.</summary>
    public async Task RemoveMvcPackageAsync(string directory, NpmPackageInfo npmPackage, bool skipInstallingLibs = false)
    {
        var packageJsonPath = Path.Combine(directory, "package.json");
        if (!FileSystem.File.Exists(packageJsonPath))
        {
            return;
        }

        var packageJson = JObject.Parse(await FileSystem.File.ReadAllTextAsync(packageJsonPath));
        // Remove returns false when the name is absent, so an unchanged file is neither rewritten
        // nor reinstalled. Only "dependencies" is searched; devDependencies are not looked at.
        if (packageJson["dependencies"] is not JObject dependencies || !dependencies.Remove(npmPackage.Name))
        {
            return;
        }

        // Formatting.Indented rewrites the whole file, so its original spacing is not kept.
        await FileSystem.File.WriteAllTextAsync(packageJsonPath, packageJson.ToString(Formatting.Indented));

        if (!skipInstallingLibs)
        {
            await _installLibsService.InstallLibsAsync(directory);
        }
    }
}
