// Stands in for the command-line host's npm package adder (namespace
// Volo.Abp.Cli.ProjectModification): adds the package to the dependencies of the project's
// package.json, then runs the (plain) install-libs service unless told to skip it.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.ProjectModification;

public enum NpmApplicationType
{
    Mvc
}

public class NpmPackageInfo
{
    public string Name { get; set; } = null!;

    public NpmApplicationType ApplicationType { get; set; }
}

public class ProjectNpmPackageAdder : ITransientDependency
{
    private readonly IInstallLibsService _installLibsService;

    public ProjectNpmPackageAdder(IInstallLibsService installLibsService)
    {
        _installLibsService = installLibsService;
    }

    /// <summary>
    /// Sets "dependencies"."&lt;name&gt;" to "^&lt;version&gt;" (or "latest" with no version) in
    /// directory/package.json; a project without a package.json is left alone.
    /// </summary>
    public async Task AddMvcPackageAsync(string directory, NpmPackageInfo npmPackage, string? version = null, bool skipInstallingLibs = false)
    {
        var packageJsonPath = Path.Combine(directory, "package.json");
        if (!File.Exists(packageJsonPath))
        {
            return;
        }

        var packageJson = JObject.Parse(await File.ReadAllTextAsync(packageJsonPath));
        if (packageJson["dependencies"] is not JObject dependencies)
        {
            packageJson["dependencies"] = dependencies = new JObject();
        }

        dependencies[npmPackage.Name] = version == null ? "latest" : "^" + version;
        await File.WriteAllTextAsync(packageJsonPath, packageJson.ToString(Formatting.Indented));

        if (!skipInstallingLibs)
        {
            await _installLibsService.InstallLibsAsync(directory);
        }
    }
}
