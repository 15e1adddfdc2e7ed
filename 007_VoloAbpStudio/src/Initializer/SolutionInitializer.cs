/*
 * Turns a directory holding a .NET solution into an ABP Studio solution. InitializeAsync resolves
 * the .abpsln path and creates the file if it is absent. It then initializes the root module from
 * the same-named .abpmdl and adds it, does the same for every .sln found in subdirectories, and
 * finally builds the run profile. All module steps pass skipExisting, so running again on an
 * initialized directory upgrades module packages instead of failing. Run profiles come last
 * because they read the modules and packages just registered.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.Initializer;

public class SolutionInitializer : ISolutionInitializer, ITransientDependency
{
    private readonly ILogger<SolutionInitializer> _logger;
    private readonly IFileSystem _fileSystem;
    private readonly ISolutionManager _solutionManager;
    private readonly IModuleInitializer _moduleInitializer;
    private readonly IRunProfileInitializer _runProfileInitializer;

    public SolutionInitializer(
        ILogger<SolutionInitializer> logger,
        IFileSystem fileSystem,
        ISolutionManager solutionManager,
        IModuleInitializer moduleInitializer,
        IRunProfileInitializer runProfileInitializer)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _solutionManager = solutionManager;
        _moduleInitializer = moduleInitializer;
        _runProfileInitializer = runProfileInitializer;
    }

    public async Task InitializeAsync(string directoryPath, string? solutionName = null)
    {
        Check.NotNullOrWhiteSpace(directoryPath, nameof(directoryPath));

        _logger.LogInformation("ABP Studio Solution initialization is started.");

        var solutionPath = GetSlnPath(directoryPath, solutionName);

        // create solution file
        if (!_fileSystem.File.Exists(solutionPath))
        {
            await _solutionManager.CreateAsync(solutionPath);
        }

        // init current modules
        var modulePath = solutionPath.Replace(".abpsln", ".abpmdl");
        // The root module sits beside the solution file with the .abpmdl extension, for example
        // Acme.abpsln and Acme.abpmdl. Module initialization then needs Acme.sln in the same
        // directory.
        await _moduleInitializer.InitializeAsync(modulePath, skipExisting: true);

        // add current module to solution
        await _solutionManager.AddModuleAsync(solutionPath, modulePath, skipExisting: true);

        _logger.LogInformation("Finding ABP Modules.");

        var subSolutionPaths = FindSubFolderSolutions(directoryPath);
        foreach (var subSolutionPath in subSolutionPaths)
        {
            var slnName = Path.GetFileName(subSolutionPath);
            var slnFolder = Path.GetDirectoryName(subSolutionPath);
            var moduleName = slnName.Replace(".sln", ".abpmdl");
            var abpMdlFullPath = Path.Combine(slnFolder, moduleName);

            await _moduleInitializer.InitializeAsync(abpMdlFullPath, skipExisting: true);
            await _solutionManager.AddModuleAsync(solutionPath, abpMdlFullPath, skipExisting: true);
        }

        await _runProfileInitializer.InitializeAsync(solutionPath);

        _logger.LogInformation("ABP Modules are initialized.");
        _logger.LogInformation("ABP Studio Solution initialization is finished.");
    }

    /// <summary>
    /// An explicit name wins, for example "Acme" gives &lt;dir&gt;/Acme.abpsln. Otherwise exactly
    /// one .sln must be at the top of the directory, and its base name is reused. Zero or several
    /// .sln files raise SolutionNotSpecified.
    /// </summary>
    private string GetSlnPath(string directoryPath, string solutionName)
    {
        if (!string.IsNullOrWhiteSpace(solutionName))
        {
            return Path.Combine(directoryPath, solutionName + ".abpsln");
        }

        var solutionFiles = _fileSystem.Directory.GetFiles(directoryPath, "*.sln", SearchOption.TopDirectoryOnly);

        if (solutionFiles.Length == 1)
        {
            var name = Path.GetFileName(solutionFiles.First());
            return Path.Combine(directoryPath, name.Replace(".sln", "") + ".abpsln");
        }

        throw new AbpStudioException("AbpStudio:SolutionNotSpecified", logLevel: LogLevel.Information)
            .WithData("Directory", directoryPath);
    }

    /// <summary>
    /// Searches every immediate subdirectory recursively, so the root's own .sln is not returned
    /// but nested ones at any depth are.
    /// </summary>
    private List<string> FindSubFolderSolutions(string directoryPath)
    {
        var directories = _fileSystem.Directory.GetDirectories(directoryPath);
        List<string> subSolns = new List<string>();
        foreach (var directory in directories)
        {
            var files = _fileSystem.Directory.GetFiles(directory, "*.sln", SearchOption.AllDirectories);
            subSolns.AddRange(files);
        }

        return subSolns;
    }
}
