/*
 * Sets up a module's .abpmdl file and registers one .abppkg package for each project listed in the
 * module's matching .sln. InitializeAsync creates the module file when it is absent, or refuses
 * when it exists and skipExisting is false. InitializePackagesAsync then scans the solution text
 * for .csproj references. For each one it derives a virtual folder, asks the package type finder
 * for the type, writes the package file and records it in the module. With skipExisting set, the
 * same pass acts as an upgrade: packages whose files are gone are dropped first, and each project
 * found is registered again.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Packages;

namespace Volo.Abp.Studio.Initializer;

public class ModuleInitializer : IModuleInitializer, ITransientDependency
{
    private readonly IFileSystem _fileSystem;
    private readonly PackageFileManager _packageFileManager;
    private readonly ModuleFileManager _moduleFileManager;
    private readonly IModuleManager _moduleManager;
    private readonly IPackageTypeFinder _packageTypeFinder;
    private readonly IModuleStore _moduleStore;

    public ModuleInitializer(
        IFileSystem fileSystem,
        PackageFileManager packageFileManager,
        ModuleFileManager moduleFileManager,
        IModuleManager moduleManager,
        IPackageTypeFinder packageTypeFinder,
        IModuleStore moduleStore)
    {
        _fileSystem = fileSystem;
        _packageFileManager = packageFileManager;
        _moduleFileManager = moduleFileManager;
        _moduleManager = moduleManager;
        _packageTypeFinder = packageTypeFinder;
        _moduleStore = moduleStore;
    }

    /// <summary>
    /// skipExisting is also passed on as the upgrade flag for package initialization, so an
    /// existing module file is refreshed rather than left as it is.
    /// </summary>
    public async Task InitializeAsync(string modulePath, bool skipExisting = false)
    {
        if (_fileSystem.File.Exists(modulePath))
        {
            if (!skipExisting)
            {
                throw new AbpStudioException("AbpStudio:ModuleFileAlreadyExists", logLevel: LogLevel.Information)
                    .WithData("Path", modulePath);
            }
        }
        else
        {
            await _moduleManager.CreateAsync(modulePath);
        }

        await InitializePackagesAsync(modulePath, skipExisting);
    }

    private async Task InitializePackagesAsync(string modulePath, bool upgradeExisting = false)
    {
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));

        var moduleDirectory = Path.GetDirectoryName(modulePath);
        // The solution must sit beside the module with the same base name, for example
        // C:\m\Acme.abpmdl and C:\m\Acme.sln.
        var moduleSln = modulePath.Replace(".abpmdl", ".sln");

        if (!_fileSystem.File.Exists(moduleSln))
        {
            throw new AbpStudioException("AbpStudio:SolutionNotFound", logLevel: LogLevel.Information)
                .WithData("ModulePath", modulePath);
        }

        if (upgradeExisting)
        {
            await CleanRemovedProjectsAsync(modulePath);
        }

        var solutionContent = await _fileSystem.File.ReadAllTextAsync(moduleSln);

        // Captures the quoted project path from each Project line. For example, `"Acme.Domain",
        // "src\Acme.Domain\Acme.Domain.csproj"` matches from `", "` through the closing quote, and
        // the next step trims both ends.
        foreach (Match regexMatch in Regex.Matches(solutionContent, @"\"", \""(.*?).csproj\"""))
        {
            // Backslashes from the .sln are turned into the OS separator, so the Path calls and
            // the split in GetFolderNameAsync see real segments.
            var projectReference = regexMatch.ToString().RemovePostFix("\"").RemovePreFix("\", \"").Replace("\\", Path.DirectorySeparatorChar.ToString());

            // Projects whose names end in .Installer.csproj are not registered as packages.
            if (projectReference.EndsWith(".Installer.csproj"))
            {
                continue;
            }

            var projectPath = projectReference;
            // The folder is computed from the path as written in the .sln, before it is made
            // absolute, so it follows the solution-relative layout.
            var folderName = await GetFolderNameAsync(modulePath, projectPath);

            if (!Path.IsPathFullyQualified(projectReference))
            {
                projectPath = Path.Combine(moduleDirectory, projectPath);
            }
            
            var packageType = await _packageTypeFinder.CalculatePackageTypeAsync(
                projectPath,
                Path.GetFileNameWithoutExtension(projectPath));

            // The package file sits next to the project with the .abppkg extension, for example
            // src/Acme.Domain/Acme.Domain.abppkg.
            projectPath = projectPath.Replace(".csproj", ".abppkg");

            await _packageFileManager.CreateAsync(
                projectPath,
                packageType,
                upgradeExisting
            );

            // In upgrade mode the old entry is removed so AddPackageAsync records it again.
            // deletePackageFolder is false, so the package folder stays on disk.
            if (upgradeExisting)
            {
                await _moduleFileManager.RemovePackageAsync(modulePath,
                    Path.GetFileNameWithoutExtension(projectPath).Replace(".abppkg", ""), false);
            }

            await _moduleFileManager.AddPackageAsync(
                modulePath,
                projectPath,
                folderName
            );
        }
    }

    private async Task CleanRemovedProjectsAsync(string modulePath)
    {
        // Used only in upgrade mode. Any package whose .abppkg file no longer exists is removed
        // from the module, and its folder is kept on disk.
        var module = await _moduleStore.GetAsync(modulePath);

        foreach (var package in module.Packages)
        {
            if (!_fileSystem.File.Exists(package.Value.Path))
            {
                await _moduleFileManager.RemovePackageAsync(modulePath, package.Key, deletePackageFolder: false);
            }
        }
    }

    /// <summary>
    /// Splits the project path, drops leading "." and ".." segments, then drops every segment that
    /// contains the project name, including parent folders whose names contain it. The rest is
    /// joined with '/'. For example, src\Acme.Domain\Acme.Domain.csproj gives [src, Acme.Domain,
    /// Acme.Domain.csproj], the name is Acme.Domain, and the result is "src". A project at the root
    /// gives "" and no folder is created.
    /// </summary>
    private async Task<string> GetFolderNameAsync(string modulePath, string projectPath)
    {
        var folderNames = projectPath.Split(Path.DirectorySeparatorChar).ToList();
        // Only leading relative segments are skipped; a ".." after a real folder name stays in the
        // list.
        folderNames = folderNames.SkipWhile(x => x == "." || x == "..").ToList();

        var projectName = folderNames.Last().Replace(".csproj", "");

        folderNames.RemoveAll(x => x.Contains(projectName));

        var folderName = string.Join('/', folderNames);

        if (!string.IsNullOrWhiteSpace(folderName))
        {
            await _moduleManager.CreateFolderAsync(modulePath, folderName);
        }

        return folderName;
    }
}
