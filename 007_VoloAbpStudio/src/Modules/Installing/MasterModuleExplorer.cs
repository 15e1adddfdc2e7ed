/*
 * Builds a tree of the target module's installed imports that themselves import a given module. It
 * finds them by fetching each import's installer contents for its recorded version from the NuGet
 * source code store and reading the .abpmdl file inside. FindAsync puts the result under a root
 * entry for the reference module. The search then repeats with each found module as the new
 * reference, always scanning the same target module's imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.Nuget;

namespace Volo.Abp.Studio.Modules.Installing;

public class MasterModuleExplorer : JsonFileManagerBase, IMasterModuleExplorer, ITransientDependency
{
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly INugetSourceCodeStore _nugetSourceCodeStore;

    public MasterModuleExplorer(IModuleInfoLoader moduleInfoLoader, INugetSourceCodeStore nugetSourceCodeStore)
    {
        _moduleInfoLoader = moduleInfoLoader;
        _nugetSourceCodeStore = nugetSourceCodeStore;
    }

    public async Task<MasterModuleInfo> FindAsync(string targetModulePath, string referenceModuleName)
    {
        Check.NotNull(targetModulePath, nameof(targetModulePath));
        Check.NotNull(referenceModuleName, nameof(referenceModuleName));

        var rootModule = new MasterModuleInfo
        {
            Name = referenceModuleName,
            SourceCodeNeeded = true,
            MasterModules = await FindRecursivelyAsync(targetModulePath, referenceModuleName)
        };
        
        return rootModule;
    }

    /// <summary>
    /// Example: the target imports A and B, and only A imports Ref. A is found, and the next level
    /// looks for target imports that import A. The depth is capped at 10, and the target module
    /// file is reloaded at every level.
    /// </summary>
    private async Task<List<MasterModuleInfo>> FindRecursivelyAsync(string targetModulePath, string referenceModuleName,
        int recursionDepth = 0)
    {
        if (recursionDepth > 10)
        {
            return new List<MasterModuleInfo>();
        }
        
        var masterModules = new List<MasterModuleInfo>();
        var targetModuleInfo = await _moduleInfoLoader.LoadAsync(targetModulePath);
        
        // Imports without a version, or not marked as installed, are never inspected.
        foreach (var import in targetModuleInfo.Imports.Where(x => x.Version != null && x.IsInstalled == true))
        {
            var moduleInfo = await GetInfoIfRemoteModuleIsMasterOrNullAsync(import.ModuleName, import.Version,
                referenceModuleName);

            if (moduleInfo != null)
            {
                masterModules.Add(moduleInfo);
            }
        }

        foreach (var masterModule in masterModules)
        {
            masterModule.MasterModules =
                await FindRecursivelyAsync(targetModulePath, masterModule.Name, recursionDepth + 1);
        }

        return masterModules;
    }

    private async Task<MasterModuleInfo> GetInfoIfRemoteModuleIsMasterOrNullAsync(string moduleName, string version, string referenceModuleName)
    {
        // The installer package id is the module name plus ".Installer". A missing package raises
        // AbpStudioException rather than skipping the import.
        var basePath = await _nugetSourceCodeStore.GetContentsPathAsync($"{moduleName}.Installer", version);

        if (basePath == null)
        {
            throw new AbpStudioException("AbpStudio:InstallerNotFound")
                .WithData("ModuleName", moduleName)
                .WithData("Version", version);
        }

        var moduleFileName = $"{moduleName}.abpmdl";
        // The leading wildcard also matches files whose names merely end in the module file name;
        // the first one found is used.
        var moduleFilePath = FileSystem.Directory
            .GetFiles(basePath, "*" + moduleFileName, SearchOption.AllDirectories).FirstOrDefault();
        
        if (moduleFilePath == null)
        {
            return null;
        }

        var remoteModuleContent = await FileSystem.File.ReadAllTextAsync(moduleFilePath);
        var remoteModuleInfo = await _moduleInfoLoader.LoadFromContentAsync(moduleFileName, remoteModuleContent);
        
        // Module names are compared exactly, including case.
        var remoteModuleHasReference = remoteModuleInfo.Imports.Any(i => i.ModuleName == referenceModuleName);

        if (!remoteModuleHasReference)
        {
            return null;
        }

        return new MasterModuleInfo { Name = moduleName, SourceCodeNeeded = true};
    }
}

/// <summary>
/// A tree node in which MasterModules lists the modules found to import this one; it starts empty
/// rather than null.
/// </summary>
public class MasterModuleInfo
{
    public string Name { get; set; }

    public bool SourceCodeNeeded { get; set; }

    public List<MasterModuleInfo> MasterModules { get; set; } = new();
}
