/*
 * Builds the solution's Default run profile from its modules and packages. InitializeAsync loads
 * the solution and flattens the packages of every module together with their module name. It stops
 * if none has a host role. Otherwise it creates Default.abprun.json under
 * etc/abp-studio/run-profiles and adds each host project as a .NET application, in a folder named
 * after its module. It then adds an Angular CLI app and a Docker-dependencies app when their
 * directory or scripts are found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Packages.Modifying;
using Volo.Abp.Studio.RunProfiles;
using Volo.Abp.Studio.Secrets;
using Volo.Abp.Studio.Solutions;
using PackageInfo = Volo.Abp.Studio.Package.PackageInfo;

namespace Volo.Abp.Studio.Initializer;

public class RunProfileInitializer : IRunProfileInitializer, ITransientDependency
{
    private readonly IRunProfileManager _runProfileManager;
    private readonly RunProfileFileManager _runProfileFileManager;
    private readonly ISolutionManager _solutionManager;
    private readonly SolutionInfoLoader _solutionInfoLoader;
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly IPackageInfoLoader _packageInfoLoader;
    private readonly ILaunchSettingsFileManager _launchSettingsFileManager;
    public IFileSystem FileSystem { get; }

    public RunProfileInitializer(
        IRunProfileManager runProfileManager,
        RunProfileFileManager runProfileFileManager,
        ISolutionManager solutionManager,
        SolutionInfoLoader solutionInfoLoader,
        IModuleInfoLoader moduleInfoLoader,
        IPackageInfoLoader packageInfoLoader,
        ILaunchSettingsFileManager launchSettingsFileManager,
        IFileSystem fileSystem)
    {
        _runProfileManager = runProfileManager;
        _runProfileFileManager = runProfileFileManager;
        _solutionManager = solutionManager;
        _solutionInfoLoader = solutionInfoLoader;
        _moduleInfoLoader = moduleInfoLoader;
        _packageInfoLoader = packageInfoLoader;
        _launchSettingsFileManager = launchSettingsFileManager;
        FileSystem = fileSystem;
    }

    public async Task InitializeAsync(string solutionPath)
    {
        var solution = await _solutionInfoLoader.LoadAsync(solutionPath);

        var allPackages = await GetAllPackagesAsync(solution);
        // Only host-role packages become runnable applications, so a solution with no host project
        // gets no run profile at all.
        var hostPackages = allPackages.Where(p => PackageTypes.IsHostProject(p.Role)).ToList();

        if (!hostPackages.Any())
        {
            return;
        }

        const string defaultRunProfileName = "Default";
        // For example, the solution C:\app\Acme.abpsln gives
        // C:\app\etc\abp-studio\run-profiles\Default.abprun.json.
        var filePath = Path.Combine(
            Path.GetDirectoryName(solutionPath),
            "etc",
            "abp-studio",
            "run-profiles",
            "Default.abprun.json"
        );

        // The profile is created before any folder or application is added, since every later call
        // targets this file path.
        await _solutionManager.CreateRunProfileAsync(solution.Id, solutionPath, defaultRunProfileName, filePath,
            new SecretInfo());

        foreach (var hostPackage in hostPackages)
        {
            // Hosts from the same module are placed under the same folder path, named after that
            // module.
            await _runProfileManager.CreateFolderAsync(filePath, hostPackage.ModuleName);
            // The launch URL is looked up from the launch settings in the package's directory and
            // may be null.
            var hostPackageLaunchUrl = await FindLaunchUrlAsync(hostPackage.Path);

            try
            {
                // The project path is derived from the package path, for example
                // .../Acme.Web.abppkg becomes .../Acme.Web.csproj.
                await _runProfileFileManager.AddDotnetApplicationAsync(
                    filePath,
                    hostPackage.Name,
                    hostPackage.Path.RemovePostFix(".abppkg") + ".csproj",
                    hostPackageLaunchUrl,
                    folderPath: hostPackage.ModuleName
                );
            }
            catch (AbpStudioException ex)
            {
                // An application already in the profile is ignored, so running initialization
                // again does not fail; any other studio error propagates.
                if (ex.Code != "AbpStudio:RunProfileApplicationAlreadyExist")
                {
                    throw;
                }
            }
        }

        var angularProjectPath = await FindAngularProjectAsync(solution.Path);
        if (angularProjectPath != null)
        {
            const string angularName = "Angular";
            await _runProfileManager.CreateFolderAsync(filePath, angularName);
            // The Angular app runs start.ps1. Its working directory is stored relative to the
            // profile file, and its launch URL is fixed to port 4200.
            await _runProfileFileManager.AddCliApplicationAsync(
                filePath, 
                angularName,
                "./start.ps1",
                workingDirectory: PathHelper.GetRelativePath(filePath, angularProjectPath, false),
                launchUrl: "http://localhost:4200",
                folderPath: angularName);
        }

        // Docker Dependencies
        var slnDirectory = Path.GetDirectoryName(solutionPath);
        var dockerScriptsPath = Path.Combine(slnDirectory, "etc", "docker");
        var runDockerFile = Path.Combine(dockerScriptsPath, "run-docker.ps1");
        var stopDockerFile = Path.Combine(dockerScriptsPath, "stop-docker.ps1");

        // Docker dependencies are added only when etc/docker contains both run-docker.ps1 and
        // stop-docker.ps1; the stop script is passed after the start script.
        if (FileSystem.Directory.Exists(dockerScriptsPath) && FileSystem.File.Exists(runDockerFile) && FileSystem.File.Exists(stopDockerFile))
        {
            await _runProfileFileManager.AddCliApplicationAsync(
                filePath, 
                "Docker-Dependencies",
                "./run-docker.ps1",
                "./stop-docker.ps1", 
                workingDirectory: PathHelper.GetRelativePath(filePath, dockerScriptsPath, false));
        }
    }
    
    /// <summary>
    /// Checks for an "angular" directory beside the solution first, then in the solution
    /// directory's parent, and returns null if neither exists.
    /// </summary>
    private async Task<string?> FindAngularProjectAsync(string solutionPath)
    {
        // angular, if this solution is the host app
        var slnDirectory = Path.GetDirectoryName(solutionPath);
        if (FileSystem.Directory.Exists(Path.Combine(slnDirectory, "angular")))
        {
            return Path.Combine(slnDirectory, "angular");
        }
        
        // ../angular, if this solution is a module
        var parentOfModuleDirectory = Path.GetDirectoryName(slnDirectory);
        if (parentOfModuleDirectory != null && FileSystem.Directory.Exists(Path.Combine(parentOfModuleDirectory, "angular")))
        {
            return Path.Combine(parentOfModuleDirectory, "angular");
        }

        return null;
    }
    
    private async Task<string?> FindLaunchUrlAsync(string hostPackagePath)
    {
        var folderPath = Path.GetDirectoryName(hostPackagePath);
        var launchUrl = await _launchSettingsFileManager.FindLaunchUrlAsync(folderPath);
        
        return launchUrl;
    }
    
    /// <summary>
    /// Loads each module file, then each of its package files, and pairs every package's name and
    /// role with its module's name. For example, two modules with three packages each give six
    /// entries.
    /// </summary>
    private async Task<List<PackageInfoWithModuleName>> GetAllPackagesAsync(SolutionInfo solution)
    {
        var packages = new List<PackageInfoWithModuleName>();
        foreach (var module in solution.Modules.Values)
        {
            var moduleInfo = await _moduleInfoLoader.LoadAsync(module.Path);
            foreach (var package in moduleInfo.Packages.Values)
            {
                var packageInfo = await _packageInfoLoader.LoadAsync(package.Path);
                packages.Add(new PackageInfoWithModuleName
                {
                    Path = package.Path,
                    Name = packageInfo.Name,
                    Role = packageInfo.Role,
                    ModuleName = moduleInfo.Name
                });
            }
        }

        return packages;
    }

    /// <summary>
    /// Flat record that joins a package's path, name and role with the name of the module it came
    /// from.
    /// </summary>
    private class PackageInfoWithModuleName
    {
        public string Path { get; set; }

        public string Name { get; set; }

        public string Role { get; set; }

        public string ModuleName { get; set; }
    }
}
