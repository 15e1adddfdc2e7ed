/*
 * Analyzes packages by generating a temporary console project for each top-level package group,
 * building it, and running it with the package path, role and dependency paths as arguments.
 * Packages are first filtered by role, then grouped so that a package referenced by another one is
 * analyzed as that package's dependency instead of on its own. If the first attempt for a group
 * throws, it is retried once with launch hosting disabled; groups that still fail are reported
 * together in one exception after the loop. The template's ABP version comes from a chain of
 * fallbacks ending with this program's own version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Xml;
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Analyzing;

public class StudioPackageAnalyzer : XmlFileManagerBase, IStudioPackageAnalyzer, ITransientDependency
{
    private readonly ICmdHelper _cmdHelper;
    private readonly CsprojFileManager _csprojFileManager;
    private readonly IFileSystem _fileSystem;
    private readonly IAbpModuleFileManager _abpModuleFileManager;
    private readonly ITemplateRenderer _templateRenderer;
    private readonly AnalyzerOptions _packageAnalyzerOptions;
    private readonly ILogger<StudioPackageAnalyzer> _logger;
    private readonly LicenseAppSettingsHelper _licenseAppSettingsHelper;

    public StudioPackageAnalyzer(
        ICmdHelper cmdHelper,
        IOptions<AnalyzerOptions> packageAnalyzerOptions,
        CsprojFileManager csprojFileManager,
        IFileSystem fileSystem,
        IAbpModuleFileManager abpModuleFileManager,
        ITemplateRenderer templateRenderer,
        ILogger<StudioPackageAnalyzer> logger,
        LicenseAppSettingsHelper licenseAppSettingsHelper)
    {
        _cmdHelper = cmdHelper;
        _csprojFileManager = csprojFileManager;
        _fileSystem = fileSystem;
        _abpModuleFileManager = abpModuleFileManager;
        _templateRenderer = templateRenderer;
        _packageAnalyzerOptions = packageAnalyzerOptions.Value;
        _logger = logger;
        _licenseAppSettingsHelper = licenseAppSettingsHelper;
    }

    /// <summary>
    /// The caller's list is changed in place: packages with no role or an ignored role are removed
    /// before grouping. One package failing does not stop the loop; the names of failed groups are
    /// joined into the exception's Packages data.
    /// </summary>
    public async Task AnalyzeAsync([NotNull] List<PackageInfo> packages,
        bool build = false,
        [CanBeNull] string version = null,
        string studioRepositoryPath = null)
    {
        packages.RemoveAll(package =>
            package.Role.IsNullOrEmpty() || _packageAnalyzerOptions.IgnoredPackageTypes.Contains(package.Role));

        var sortedPackages = await GetPackagesAsHierarchical(packages);
        // The license code is read once and passed to every generated analyzer project.
        var licenseCode = StudioModelHandler.DeveloperApiKey.LicenseCode;
        var failedPackages = new List<string>();
        foreach (var package in sortedPackages)
        {
            try
            {
                var retry = false;

                // Any failure of the first attempt is swallowed and replaced by a single retry
                // with neverInitializeApplication set. That retry only differs when the first
                // attempt chose "launch" hosting. An exception from the retry reaches the outer
                // catch.
                try
                {
                    await AnalyzeInternalAsync(package, licenseCode, build, version, studioRepositoryPath);
                }
                catch
                {
                    retry = true;
                }

                if (retry)
                {
                    await AnalyzeInternalAsync(package, licenseCode, build, version, studioRepositoryPath, true);
                }
            }
            catch (Exception)
            {
                failedPackages.Add(package.Name);
            }
        }

        if (failedPackages.Any())
        {
            throw new AbpStudioException(
                "AbpStudio:PackageAnalyzeFailed",
                logLevel: LogLevel.Information
                ).WithData("Packages", failedPackages.JoinAsString(", "));
        }
    }

    /// <summary>
    /// Runs one analysis: resolve a version, write the analyzer project, build it, run it, delete
    /// its folder, then turn a non-zero exit code into an exception. The role check repeats the
    /// filter in AnalyzeAsync for direct callers.
    /// </summary>
    private async Task AnalyzeInternalAsync(
        PackageInfoWithDependencies package,
        string licenseCode,
        bool build = false,
        [CanBeNull] string version = null,
        string studioRepositoryPath = null,
        bool neverInitializeApplication = false)
    {
        if (package.Role.IsNullOrEmpty() || _packageAnalyzerOptions.IgnoredPackageTypes.Contains(package.Role))
        {
            return;
        }

        // Builds a log prefix such as "B, C, " so that the messages read "B, C, A" for root A. The
        // prefix stays empty when there are no dependencies.
        var dependentPacakgeNamesWithComma = package.Dependencies
            .Select(p => (p.Name ?? "")).ToList().JoinAsString(", ");

        if (!dependentPacakgeNamesWithComma.IsNullOrEmpty())
        {
            dependentPacakgeNamesWithComma += ", ";
        }

        _logger.LogInformation("Started to analyse packages: " + dependentPacakgeNamesWithComma + package.Name);

        try
        {
            string abpVersion = null;
            // When a repository path is given, version detection is skipped and abpVersion stays
            // null for the template.
            if (studioRepositoryPath.IsNullOrEmpty())
            {
                // An explicitly passed version takes precedence over detection from the package.
                abpVersion = version ?? await GetAbpVersionOrNullAsync(package.Path);
            }

            var analyzerPath =
                await CreateAnalyzerProjectAsync(package, licenseCode, abpVersion, studioRepositoryPath, neverInitializeApplication);

            // Each dependency becomes its quoted path followed by its role, or the literal word
            // null when it has no role. For example: "C:\src\B.abppkg" lib.domain.
            var dependentPackagesAsArguments = package.Dependencies
                .Select(p => "\"" + p.Path + "\" " + (p.Role ?? "null")).JoinAsString(" ");

            // The build must come first because the run below uses --no-build.
            Build(analyzerPath, build);

            var analyzeCommand = $"dotnet run --no-build -- \"{package.Path}\" {package.Role} {dependentPackagesAsArguments}";

            _cmdHelper.RunCmd(
                analyzeCommand,
                out var exitCode,
                analyzerPath
            );

            // The folder is removed before the exit code is checked, so a failed run does not
            // leave it behind.
            try
            {
                Directory.Delete(analyzerPath, true);
            }
            catch
            {
                //can't remove temporary analyzer directory
            }

            if (exitCode != 0)
            {
                throw new Exception();
            }
        }
        catch (Exception)
        {
            // The failure log names the root by its path, while the other two messages use its
            // name.
            _logger.LogError("Failed to analyse: " + dependentPacakgeNamesWithComma + package.Path);
            throw;
        }

        _logger.LogInformation("Analyze finished: " + dependentPacakgeNamesWithComma + package.Name);
    }

    /// <summary>
    /// Works in three passes. First, each non-host package collects the packages it references,
    /// directly or transitively; host packages collect none. Second, any package listed as another
    /// package's dependency is dropped as a root. Third, a dependency listed by another remaining
    /// root is removed from the current root. Example: A references B, and B references C. That
    /// gives A [B, C], B [C] and C []; only A with [B, C] survives.
    /// </summary>
    private async Task<List<PackageInfoWithDependencies>> GetPackagesAsHierarchical(List<PackageInfo> packages)
    {
        var packagesAsHierarchical = new List<PackageInfoWithDependencies>();
        foreach (var package in packages)
        {
            var coveredPackages = new List<PackageInfo>();
            if (!PackageTypes.IsHostProject(package.Role))
            {
                await ExploreCoveredPackages(package, packages, coveredPackages);
            }

            packagesAsHierarchical.Add(new PackageInfoWithDependencies(package, coveredPackages));
        }

        foreach (var package in packages)
        {
            if (packagesAsHierarchical.Any(p => p.Dependencies.Contains(package)))
            {
                // Removal matches by Name, so every entry with that name is dropped.
                packagesAsHierarchical.RemoveAll(p => p.Name == package.Name);
            }
        }

        foreach (var packageAsHierarchical in packagesAsHierarchical)
        {
            // Iterates over a copy because the loop removes items from Dependencies, which would
            // otherwise break the enumeration.
            foreach (var package in packageAsHierarchical.Dependencies.ToList())
            {
                // A dependency shared by two roots is removed from the earlier root, because when
                // the later root is checked the earlier one no longer lists it. So the dependency
                // stays only in the last root that has it.
                if (packagesAsHierarchical
                    .Where(p => p.Name != packageAsHierarchical.Name)
                    .Any(p => p.Dependencies.Contains(package)))
                {
                    packageAsHierarchical.Dependencies.Remove(package);
                }
            }
        }

        return packagesAsHierarchical;
    }

    /// <summary>
    /// Follows ProjectReference entries in the package's project file and matches each one by file
    /// name against the given packages, recursing into every match. A package reached by two paths
    /// is added once per path. The depth limit of 20 ends the recursion on long or circular chains.
    /// </summary>
    private async Task ExploreCoveredPackages(PackageInfo package, List<PackageInfo> packages,
        List<PackageInfo> coveredPackages, int depth = 0)
    {
        if (depth > 20)
        {
            return;
        }

        // The project file is expected next to the .abppkg file with the same base name, for
        // example Foo/Foo.abppkg becomes Foo/Foo.csproj.
        var projectFilePath = package.Path.RemovePostFix(".abppkg") + ".csproj";
        var document = await GetXmlDocumentAsync(projectFilePath);
        var projectReferenceNodes = document.SelectNodes("/Project/ItemGroup/ProjectReference");

        if (projectReferenceNodes != null && projectReferenceNodes.Count > 0)
        {
            foreach (System.Xml.XmlNode projectReferenceNode in projectReferenceNodes)
            {
                var relativePath = projectReferenceNode.Attributes["Include"].Value;
                // Both separators are split, so "..\Bar\Bar.csproj" and "../Bar/Bar.csproj" both
                // match a package named Bar.
                var coveredPackage = packages.FirstOrDefault(x => x.Name ==
                                                                  relativePath.Split("\\").Last().Split("/").Last()
                                                                      .RemovePostFix(".csproj"));
                if (coveredPackage != null)
                {
                    coveredPackages.Add(coveredPackage);
                    await ExploreCoveredPackages(coveredPackage, packages, coveredPackages, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// Writes Temp.csproj, Program.cs and appsettings.json into a new folder under the temp path
    /// and adds a NuGet config with the commercial source. It returns that folder, which
    /// AnalyzeInternalAsync deletes after the run.
    /// </summary>
    [ItemNotNull]
    private async Task<string> CreateAnalyzerProjectAsync(PackageInfoWithDependencies package, string licenseCode, [CanBeNull] string abpVersion,
        string studioRepositoryPath, bool neverInitializeApplication = false)
    {
        // The module class is required because its namespace and class name are fed into the
        // project template.
        var abpClassFullName = await FindAbpModuleClassOfPackageAsync(package);
        
        if (abpClassFullName == null)
        {
            throw new AbpStudioException("AbpStudio:AbpModuleClassNotFound", logLevel: LogLevel.Information);
        }
        
        // A fresh GUID folder keeps the files of one analysis apart from any other.
        var tempPath = Path.Combine(Path.GetTempPath(), AbpStudioConsts.TemporaryPublishFolderName, Guid.NewGuid().ToString());

        Directory.CreateDirectory(tempPath);

        var projectPath = Path.Combine(tempPath, "Temp.csproj");
        var programPath = Path.Combine(tempPath, "Program.cs");
        var appSettingsPath = Path.Combine(tempPath, "appsettings.json");
        
        // "launch" is chosen when the package or one of its dependencies has a web role and
        // launching is not disabled. Otherwise the string "initlayize" is used for both templates.
        var hostingMethod = FindIfAnalyzerProjectNeedsWebHostingRecursively(package) && !neverInitializeApplication ? "launch" : "initlayize";

        // The module's full name is split at its last dot, so Acme.Shop.ShopModule gives namespace
        // Acme.Shop and class ShopModule. With no repository path, null?.Replace yields null and
        // concatenation leaves only the constant suffix.
        var analyzerProject = await _templateRenderer.RenderAsync(
            "Analyze.Analyze.csproj",
            new {
                PackagePath = package.Path.RemovePostFix(".abppkg").Replace("\\", "\\\\") + ".csproj",
                PackageType = package.Role,
                HostingType = hostingMethod,
                AbpVersion = abpVersion,
                StudioVersionWithoutRelease = StudioVersionHelper.StudioVersionWithoutReleaseSuffix,
                StudioIntegrationPath = studioRepositoryPath?.Replace("\\", "\\\\") + AbpStudioConsts.StudioIntegration,
                CommonPath = studioRepositoryPath?.Replace("\\", "\\\\").RemovePostFix(AbpStudioConsts.StudioName) + AbpStudioConsts.CommonName,
                PackageNameSpace = abpClassFullName.Split(".").SkipLast(1).JoinAsString("."),
                AbpModuleClassName = abpClassFullName.Split(".").Last(),
                LicenseCode = licenseCode
                }
            );
        
        await File.WriteAllTextAsync(projectPath, analyzerProject);

        var program = await _templateRenderer.RenderAsync("Analyze.Analyze.Program", new { HostingType = hostingMethod });
        await File.WriteAllTextAsync(programPath, program);

        // Backslashes are doubled so that the path stays a valid string literal inside the JSON of
        // appsettings.json.
        var appSettings = await _templateRenderer.RenderAsync(
            "Analyze.Analyze.Appsettings",
            new {
                PackagesPath = package.Path.Replace("\\", "\\\\")
            }
        );
        await File.WriteAllTextAsync(appSettingsPath, appSettings);
        
        // The folder-local NuGet config is created before the source is added, both run from the
        // same folder.
        _cmdHelper.RunCmdAndGetOutput("dotnet new nugetconfig", tempPath);
        // "v3/index.json" is appended directly, so GetNugetSource is expected to return a base URL
        // ending in a slash.
        _cmdHelper.RunCmdAndGetOutput(
            $"dotnet nuget add source {_licenseAppSettingsHelper.GetNugetSource()}v3/index.json -n \"ABP Commercial NuGet Source\"",
            tempPath
        );
        
        return tempPath;
    }
    
    /// <summary>
    /// Checks the package, then each entry of its Dependencies list, and stops at the first web
    /// role. Because that list was gathered transitively, indirect references count unless grouping
    /// removed them.
    /// </summary>
    private bool FindIfAnalyzerProjectNeedsWebHostingRecursively(PackageInfoWithDependencies package)
    {
        var requiresWebHosting = AnalyzerProjectHostingTypeRequiresWeb(package);
        if (requiresWebHosting == false)
        {
            foreach (var dependency in package.Dependencies)
            {
                requiresWebHosting = AnalyzerProjectHostingTypeRequiresWeb(dependency);
                if (requiresWebHosting )
                {
                    break;
                }
            }
        }
        return requiresWebHosting;
    }
    
    /// <summary>
    /// Returns true only for the eight listed web-type roles; any other role, including null, gives
    /// false.
    /// </summary>
    private bool AnalyzerProjectHostingTypeRequiresWeb(PackageInfo package)
    {
        switch (package.Role)
        {
            case "lib.mvc":
            case "lib.blazor-server":
            case "lib.http-api":
            case "host.mvc":
            case "host.blazor-server":
            case "host.auth":
            case "host.http-api":
            case "host.api-gateway-ocelot":
                return true;
        }

        return false;
    }
    
    [ItemCanBeNull]
    private async Task<string> FindAbpModuleClassOfPackageAsync(PackageInfo package)
    {
        // Searches every subfolder of the package's folder for *Module.cs files and takes the
        // first one the module file manager accepts. It returns null when none matches, which
        // makes CreateAnalyzerProjectAsync throw.
        var possibleAbpModule = FileSystem.Directory
            .GetFiles(Path.GetDirectoryName(package.Path), "*Module.cs", SearchOption.AllDirectories)
            .FirstOrDefault(_abpModuleFileManager.IsAbpModule);

        return possibleAbpModule == null
            ? null
            : await _abpModuleFileManager.ExtractModuleNameWithNamespace(possibleAbpModule);
    }

    /// <summary>
    /// Each later source is consulted only while all earlier ones have returned null: project file,
    /// solution file, the built or published core library, then this program's version.
    /// </summary>
    private async Task<string> GetAbpVersionOrNullAsync(string path)
    {
        var version = await FindAbpVersionFromCsProjAsync(path);
        version ??= await FindAbpVersionFromSolutionAsync(path);
        version ??= FindAbpVersionFromDllVersion(path);
        version ??= GetCurrentStudioVersion();
        
        return version;
    }

    private async Task<string> FindAbpVersionFromSolutionAsync(string path)
    {
        // Searches for a *.abpsln file starting at the package folder and moving upward. The value
        // read is versions.AbpFramework, and a missing file or key yields null.
        var solutionPath = PathHelper.FindFileUpwards(_fileSystem, "*.abpsln", Path.GetDirectoryName(path));

        if (solutionPath == null)
        {
            return null;
        }

        var abpSlnContent = await File.ReadAllTextAsync(solutionPath);

        var versions = JObject.Parse(abpSlnContent)["versions"];
        return versions?["AbpFramework"]?.ToString();
    }

    private async Task<string> FindAbpVersionFromCsProjAsync(string path)
    {
        return await _csprojFileManager.GetAbpVersionAsync(path.RemovePostFix(".abppkg") + ".csproj");
    }

    /// <summary>
    /// Prefers a core library already built into bin/Debug. Otherwise it publishes a temporary
    /// project that references the package and searches the publish output, which needs a full
    /// restore and build.
    /// </summary>
    private string FindAbpVersionFromDllVersion(string path)
    {
        string abpCorePath = FindAbpCoreDll(Path.GetDirectoryName(path));
        
        if (abpCorePath == null)
        {
            var publishFolder = Publish(path, out _);
            abpCorePath = Directory.Exists(publishFolder)
                ? Directory.GetFiles(publishFolder, "Volo.Abp.Core.dll", SearchOption.AllDirectories).FirstOrDefault()
                : null;

            if (abpCorePath == null)
            {
                return null;
            }
        }

        return FileVersionInfo.GetVersionInfo(abpCorePath).ProductVersion;
    }

    private string GetCurrentStudioVersion()
    {
        return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
    }

    [CanBeNull]
    private static string FindAbpCoreDll(string path)
    {
        // Only the Debug output folder is looked at; a Release-only build falls through to
        // publishing.
        var debugPath = Path.Combine(path, "bin", "Debug");
        if (!Directory.Exists(debugPath))
        {
            return null;
        }
        
        return Directory.GetFiles(debugPath, "Volo.Abp.Core.dll", SearchOption.AllDirectories)
            .FirstOrDefault();
    }

    /// <summary>
    /// With build set, a graph build covers the analyzer project and everything it references.
    /// Otherwise only the analyzer project itself is built. The output is ignored, so a failed
    /// build shows up as a non-zero exit from the later dotnet run.
    /// </summary>
    private void Build(string path, bool build)
    {
        if (build)
        {
            _logger.LogInformation("Started to graph build: " + path);
            _cmdHelper.RunCmdAndGetOutput("dotnet build /graphBuild", path);
        }
        else
        {
            _cmdHelper.RunCmdAndGetOutput("dotnet build --no-dependencies", path);
        }
    }

    /// <summary>
    /// Creates a console project in a new GUID folder, adds a reference to the package's project,
    /// and publishes it into a sibling folder. It returns that output folder.
    /// </summary>
    private string Publish(string packagePath, out string publishOutput)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), AbpStudioConsts.TemporaryPublishFolderName, Guid.NewGuid().ToString());

        try
        {
            Directory.Delete(tempPath, true);
        }
        catch
        {
            //can't remove temporary publish directory
        }

        var projectPath = Path.Combine(tempPath, Guid.NewGuid().ToString());
        var outputPath = Path.Combine(tempPath, Guid.NewGuid().ToString());
        var projectName = "TemporaryProject";
        var projectFilePath = Path.Combine(projectPath, projectName + ".csproj");

        Directory.CreateDirectory(projectPath);
        _cmdHelper.RunCmdAndGetOutput("dotnet new console -lang c# --name " + projectName + " -o " + projectPath,
            projectPath);
        var references = new List<string>();
        references.Add("<ProjectReference Include=\"" + packagePath.RemovePostFix(".abppkg") + ".csproj" +
                              "\" />");
        // The first Replace inserts a PropertyGroup before the closing tag and re-emits
        // "</Project>", which the second Replace then uses to append the ItemGroup after it. The
        // property lets publish continue when referenced projects produce files with the same
        // name.
        var projectTextWithSource = File.ReadAllText(projectFilePath)
            .Replace("</Project>",
                "  <PropertyGroup><ErrorOnDuplicatePublishOutputFiles>false</ErrorOnDuplicatePublishOutputFiles></PropertyGroup>" +
                              System.Environment.NewLine + "</Project>")
            .Replace("</Project>",
                "  <ItemGroup>" + System.Environment.NewLine + "    " +
                references.JoinAsString(System.Environment.NewLine + "    ") + System.Environment.NewLine +
                "  </ItemGroup>" + System.Environment.NewLine + "</Project>");

        File.WriteAllText(projectFilePath, projectTextWithSource);

        // The publish output text goes to the out parameter, which FindAbpVersionFromDllVersion
        // discards.
        publishOutput = _cmdHelper.RunCmdAndGetOutput("dotnet publish -o " + outputPath, projectPath);
        return outputPath;
    }

    [UsedImplicitly]
    private class PackageInfoWithDependencies : PackageInfo
    {
        public List<PackageInfo> Dependencies { get; set; } = new List<PackageInfo>();

        public PackageInfoWithDependencies(string path, string role) : base(path, role)
        {
        }

        public PackageInfoWithDependencies(PackageInfo packageInfo, List<PackageInfo> dependencies) : base(
            packageInfo.Path, packageInfo.Role)
        {
            // The list is stored as passed in, so the removals during grouping change the list
            // that ExploreCoveredPackages filled.
            Dependencies = dependencies;
        }
    }
}
