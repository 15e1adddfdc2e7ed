/*
 * Turns a remote, package-referenced module into local source within a solution. For the given
 * module tree it downloads source, repoints imports to the local .abpmdl files, swaps package
 * references for project references, and adds modules to the solution. ConvertAsync runs these
 * four passes in that order. Each pass walks MasterModules recursively and reads per-module
 * settings from the options dictionary, keyed by module name. The later passes point at output
 * folders that the download pass fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Solution;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.Modules.Installing;

public class RemoteToLocalModuleConverter : IRemoteToLocalModuleConverter, ITransientDependency
{
    private IFileSystem FileSystem { get; }
    private readonly ISourceCodeDownloader _sourceCodeDownloader;
    private readonly IModulePackageReferenceConverter _modulePackageReferenceConverter;
    private readonly IModuleInfoLoader _moduleInfoLoader;
    private readonly ISolutionFileModuleAdder _solutionFileModuleAdder;
    private readonly ISolutionManager _solutionManager;
    private readonly SolutionInfoLoader _solutionInfoLoader;
    private readonly IModuleFileManager _moduleFileManager;

    public RemoteToLocalModuleConverter(
        ISourceCodeDownloader sourceCodeDownloader,
        IModulePackageReferenceConverter modulePackageReferenceConverter,
        IModuleInfoLoader moduleInfoLoader,
        ISolutionFileModuleAdder solutionFileModuleAdder,
        ISolutionManager solutionManager,
        SolutionInfoLoader solutionInfoLoader,
        IModuleFileManager moduleFileManager,
        IFileSystem fileSystem)
    {
        FileSystem = fileSystem;
        _sourceCodeDownloader = sourceCodeDownloader;
        _modulePackageReferenceConverter = modulePackageReferenceConverter;
        _moduleInfoLoader = moduleInfoLoader;
        _solutionFileModuleAdder = solutionFileModuleAdder;
        _solutionManager = solutionManager;
        _solutionInfoLoader = solutionInfoLoader;
        _moduleFileManager = moduleFileManager;
    }

    public async Task ConvertAsync(
        [NotNull] string solutionPath,
        [NotNull] string targetModulePath,
        [NotNull] MasterModuleInfo module,
        [NotNull] IReadOnlyDictionary<string, ReplaceWithSourceCodeOptions> options)
    {
        Check.NotNull(targetModulePath, nameof(targetModulePath));
        Check.NotNull(module, nameof(module));
        Check.NotNull(options, nameof(options));

        // The target module supplies the import versions used for downloading and the path whose
        // references get converted.
        var targetModuleInfo = await _moduleInfoLoader.LoadAsync(targetModulePath);
        var solutionInfo = await _solutionInfoLoader.LoadAsync(solutionPath);

        await DownloadSourceCodesAsync(module, targetModuleInfo, options);

        await ChangeImportedRemoteModulesToLocalModulesAsync(module, targetModuleInfo, options);

        await ConvertToProjectReferences(module, targetModuleInfo.Path, options);

        await AddToSolutionFileAsync(solutionInfo, targetModulePath, module, options);
    }

    private async Task ChangeImportedRemoteModulesToLocalModulesAsync(
        MasterModuleInfo module, ModuleInfo targetModuleInfo,
        IReadOnlyDictionary<string, ReplaceWithSourceCodeOptions> options)
    {
        // A module that needs no source is skipped together with its whole subtree, because
        // recursion happens only below this check.
        if (!module.SourceCodeNeeded)
        {
            return;
        }

        // Points the target's import at the .abpmdl in the output folder, so OutputFolder
        // "modules/blog" with name "Blog" gives "modules/blog/Blog.abpmdl".
        await _moduleFileManager.ChangeImportedRemoteModuleToLocalModuleAsync(
            targetModuleInfo.Path,
            module.Name,
            Path.Combine(options[module.Name].OutputFolder, module.Name + ".abpmdl"));

        foreach (var masterModule in module.MasterModules)
        {
            await ChangeImportedRemoteModulesToLocalModulesAsync(masterModule, targetModuleInfo, options);
        }
    }

    private async Task ConvertToProjectReferences(
        MasterModuleInfo module,
        string targetFolder,
        IReadOnlyDictionary<string, ReplaceWithSourceCodeOptions> options)
    {
        // This pass has no SourceCodeNeeded check, so options must hold an entry for every module
        // in the tree. A missing key throws KeyNotFoundException.
        await _modulePackageReferenceConverter.ConvertAsync(targetFolder, new[] { options[module.Name].OutputFolder });

        foreach (var masterModule in module.MasterModules)
        {
            // Each parent's output folder is linked to each child's output folder. Through the
            // recursive call, the target folder is also linked to every module in the tree.
            await _modulePackageReferenceConverter.ConvertAsync(options[module.Name].OutputFolder,
                new[] { options[masterModule.Name].OutputFolder });
            await ConvertToProjectReferences(masterModule, targetFolder, options);
        }
    }

    private async Task DownloadSourceCodesAsync(
        MasterModuleInfo module, ModuleInfo targetModuleInfo,
        IReadOnlyDictionary<string, ReplaceWithSourceCodeOptions> options)
    {
        if (!module.SourceCodeNeeded)
        {
            return;
        }

        // The download is skipped when the output folder exists with at least one file directly
        // inside it; subfolders alone don't count.
        if (!Directory.Exists(options[module.Name].OutputFolder) ||
            !Directory.GetFiles(options[module.Name].OutputFolder).Any())
        {
            await _sourceCodeDownloader.DownloadSourceCodeAsync(
                module.Name,
                options[module.Name].OutputFolder,
                targetModuleInfo.Imports.First(i => i.ModuleName == module.Name).Version
            );
        }

        foreach (var masterModule in module.MasterModules)
        {
            await DownloadSourceCodesAsync(masterModule, targetModuleInfo, options);
        }
    }

    private async Task AddToSolutionFileAsync(
        SolutionInfo solutionInfo,
        string targetModulePath,
        MasterModuleInfo module,
        IReadOnlyDictionary<string, ReplaceWithSourceCodeOptions> options)
    {
        // A module's own entry depends only on AddToSolutionFile. Its children are still visited
        // if they need source, whatever this flag says.
        if (options[module.Name].AddToSolutionFile)
        {
            var moduleAbpmdlPath = Path.Combine(options[module.Name].OutputFolder, module.Name + ".abpmdl");
            // Two registrations happen: one through the solution file adder with the output
            // folder, and one through the solution manager with the .abpmdl path.
            await _solutionFileModuleAdder.AddAsync(targetModulePath, module.Name, options[module.Name].OutputFolder);
            await AddToAbpSolutionAsync(solutionInfo,
                moduleAbpmdlPath,
                options[module.Name].SolutionFolder);
        }

        foreach (var masterModule in module.MasterModules)
        {
            if (masterModule.SourceCodeNeeded)
            {
                await AddToSolutionFileAsync(solutionInfo, targetModulePath, masterModule, options);
            }
        }
    }

    private async Task AddToAbpSolutionAsync(SolutionInfo solutionInfo, string moduleAbpmdlPath, string solutionFolder)
    {
        // An empty or whitespace solution folder is passed on as null.
        await _solutionManager.AddModuleAsync(solutionInfo.Path, moduleAbpmdlPath, solutionFolder.IsNullOrWhiteSpace() ? null : solutionFolder);
    }
}
