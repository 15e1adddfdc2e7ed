/*
 * Checks requested edits to a solution and hands the accepted ones to SolutionFileManager, which
 * writes them. The edits cover folders, modules, run profiles, Kubernetes profiles, Helm charts,
 * package versions and settings. Most operations first read the current SolutionInfo from the
 * solution store. They then test the change against its module dictionary, run profiles, chart
 * list or nested folder tree, and delegate only when it passes. Profile secrets are stored apart
 * from the solution file through the secrets file manager, keyed by solution id and profile name,
 * so profile operations call both managers in a fixed order. Rejections throw AbpStudioException
 * at Information log level, while several no-op cases simply return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Studio.Extensions;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Kubernetes.Helm;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Secrets;

namespace Volo.Abp.Studio.Solutions;

public class SolutionManager : StudioDomainServiceBase, ISolutionManager
{
    /// <summary>
    /// Every write to the solution file, including folder, module, profile and chart changes, goes
    /// through this manager.
    /// </summary>
    private readonly SolutionFileManager _solutionFileManager;
    private readonly IHelmChartManager _helmChartManager;
    private readonly SolutionInfoLoader _solutionInfoLoader;
    private readonly ISecretsFileManager _secretsFileManager;
    private readonly ICsprojFileManager _csprojFileManager;
    /// <summary>
    /// Supplies each module's package list, which AdjustVersionsAsync uses to locate the project
    /// files it scans.
    /// </summary>
    private readonly IModuleStore _moduleStore;
    /// <summary>
    /// Source of the current SolutionInfo snapshot that validations run against, either directly or
    /// through GetSolutionAsync.
    /// </summary>
    private readonly ISolutionStore _solutionStore;

    public SolutionManager(
        SolutionFileManager solutionFileManager, 
        IHelmChartManager helmChartManager, 
        SolutionInfoLoader solutionInfoLoader, 
        ISecretsFileManager secretsFileManager, 
        ICsprojFileManager csprojFileManager, 
        IModuleStore moduleStore,
        ISolutionStore solutionStore
        )
    {
        _solutionFileManager = solutionFileManager;
        _helmChartManager = helmChartManager;
        _solutionInfoLoader = solutionInfoLoader;
        _secretsFileManager = secretsFileManager;
        _csprojFileManager = csprojFileManager;
        _moduleStore = moduleStore;
        _solutionStore = solutionStore;
    }

    /// <summary>
    /// Only the path is checked here; creating the solution file itself is left to the file
    /// manager.
    /// </summary>
    public async Task CreateAsync(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        await _solutionFileManager.CreateAsync(path);
    }

    public async Task CreateKubernetesProfileAsync(
        string solutionId,
        string solutionPath,
        string profilePath,
        string profileName,
        string context,
        string @namespace,
        MetadataInfo metadata,
        SecretInfo secrets,
        bool overrideExisting = true)
    {
        // With override on, any profile of the same name is deleted first, so the create below
        // starts fresh instead of colliding with an existing entry.
        if (overrideExisting)
        {
            await _solutionFileManager.DeleteKubernetesProfileAsync(solutionPath, profileName);
        }

        await _solutionFileManager.CreateKubernetesProfileAsync(
            solutionPath,
            profilePath,
            profileName,
            context,
            metadata,
            @namespace);

        // Secrets are written only when there is at least one, so a profile created without
        // secrets leaves the secrets store untouched.
        if (secrets.Any())
        {
            await _secretsFileManager.SaveKubernetesProfileSecretsAsync(
                solutionId,
                profileName,
                secrets);
        }
    }

    public async Task UpdateKubernetesProfileAsync(
        string solutionId,
        string solutionPath,
        string oldProfileName,
        string newProfileName,
        string newContext,
        string newNamespace,
        MetadataInfo metadata,
        SecretInfo secrets,
        string profilePath)
    {
        await _solutionFileManager.UpdateKubernetesProfileAsync(
            solutionPath,
            oldProfileName,
            newProfileName,
            newContext,
            newNamespace,
            metadata,
            profilePath);

        // Renaming moves the existing secret entries to the new name first, so the save below
        // overwrites them under the key the profile now has.
        if (!oldProfileName.Equals(newProfileName))
        {
            await _secretsFileManager.UpdateKubernetesProfileNameAsync(
                solutionId,
                oldProfileName,
                newProfileName);
        }

        // Unlike creation, secrets are saved here even when the collection is empty.
        await _secretsFileManager.SaveKubernetesProfileSecretsAsync(
            solutionId,
            newProfileName,
            secrets);
    }

    public async Task DeleteKubernetesProfileAsync(
        string solutionPath,
        string profileName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(profileName, nameof(profileName));

        await _solutionFileManager.DeleteKubernetesProfileAsync(
            solutionPath,
            profileName);
    }

    /// <summary>
    /// Same sequence as the Kubernetes variant, except that all four identifiers are checked for
    /// null or whitespace before anything is deleted.
    /// </summary>
    public async Task CreateRunProfileAsync(
        string solutionId,
        string solutionPath,
        string runProfileName,
        string runProfilePath,
        SecretInfo secrets,
        MetadataInfo? metadata = null,
        bool overrideExisting = true)
    {
        Check.NotNullOrWhiteSpace(solutionId, nameof(solutionId));
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(runProfileName, nameof(runProfileName));
        Check.NotNullOrWhiteSpace(runProfilePath, nameof(runProfilePath));

        if (overrideExisting)
        {
            await _solutionFileManager.DeleteRunProfileAsync(
                solutionPath,
                runProfileName);
        }

        await _solutionFileManager.CreateRunProfileAsync(
            solutionPath,
            runProfileName,
            runProfilePath,
            metadata);

        if (secrets.Any())
        {
            await _secretsFileManager.SaveRunProfileSecretsAsync(
                solutionId,
                runProfileName,
                secrets);
        }
    }

    public async Task UpdateRunProfileAsync(
        string solutionId,
        string solutionPath,
        string oldName,
        string newName,
        SecretInfo secrets,
        string runProfilePath,
        MetadataInfo? metadata = null)
    {
        Check.NotNullOrWhiteSpace(solutionId, nameof(solutionId));
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(oldName, nameof(oldName));
        Check.NotNullOrWhiteSpace(newName, nameof(newName));
        Check.NotNullOrWhiteSpace(runProfilePath, nameof(runProfilePath));

        await _solutionFileManager.UpdateRunProfileAsync(
            solutionPath,
            oldName,
            newName,
            runProfilePath,
            metadata);

        // Name comparison is ordinal and case-sensitive, so a change of case alone still re-keys
        // the stored secrets.
        if (!oldName.Equals(newName))
        {
            await _secretsFileManager.UpdateRunProfileNameAsync(
                solutionId,
                oldName,
                newName);
        }

        await _secretsFileManager.SaveRunProfileSecretsAsync(
            solutionId,
            newName,
            secrets);
    }

    public async Task DeleteRunProfileAsync(
        string solutionPath,
        string runProfileName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(runProfileName, nameof(runProfileName));

        await _solutionFileManager.DeleteRunProfileAsync(
            solutionPath,
            runProfileName);
    }

    /// <summary>
    /// Creates each missing level of a slash-separated path, like a recursive mkdir.
    /// </summary>
    public async Task CreateFolderAsync(string solutionPath, string folderPath)
    {
        var solution = await GetSolutionAsync(solutionPath);

        if (!PathValidationHelper.IsValidFolderName(folderPath))
        {
            throw new AbpStudioException(
                "AbpStudio:InvalidFolderName",
                logLevel: LogLevel.Information).WithData("Name", folderPath);
        }

        // Surrounding blanks and trailing slashes are stripped before splitting: "a/b/ " becomes
        // "a/b" and then ["a","b"].
        var folderNames = folderPath.Trim().TrimEnd('/').TrimEnd().Split('/');

        // An empty segment such as the middle one in "a//b" is rejected rather than creating a
        // nameless folder.
        if (folderNames.Any(string.IsNullOrWhiteSpace))
        {
            throw new AbpStudioException(
                "AbpStudio:IncorrectFolderName",
                logLevel: LogLevel.Information).WithData("Name", folderPath);
        }

        // Each prefix is tested in turn. For "a/b", ["a"] is checked and created if absent, then
        // ["a","b"], so parents always exist before their children.
        for (int i = 0; i < folderNames.Length; i++)
        {
            var testFolderPath = folderNames.Take(i + 1).ToList();
            if (!FolderExists(solution, testFolderPath))
            {
                string folderNameToCreate = string.Join('/', testFolderPath);

                if (!folderNameToCreate.IsNullOrEmpty())
                {
                    await _solutionFileManager.CreateFolderAsync(solutionPath, folderNameToCreate);
                }
            }
        }
    }

    /// <summary>
    /// Renames only the last segment of folderPath; name must be a single segment.
    /// </summary>
    public async Task RenameFolderAsync(string solutionPath, string folderPath, string name)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        if (!PathValidationHelper.IsValidFolderName(name))
        {
            throw new AbpStudioException(
                "AbpStudio:InvalidFolderName",
                logLevel: LogLevel.Information).WithData("Name", name);
        }

        var solutionInfo = await GetSolutionAsync(solutionPath);

        var oldFolderNames = folderPath.Split('/');

        // For "a/b" with name "b" the rename is a no-op and returns before any existence check.
        if (oldFolderNames.Last() == name)
        {
            return;
        }

        if (!FolderExists(solutionInfo, oldFolderNames))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound",
                logLevel: LogLevel.Information);
        }

        if (name.Contains('/'))
        {
            throw new AbpStudioException(
                "AbpStudio:IncorrectFolderName",
                logLevel: LogLevel.Information).WithData("Name", name);
        }


        // The folder entry is renamed first, and then modules recorded under the old path are
        // re-pointed to it.
        await _solutionFileManager.RenameFolderAsync(solutionPath, folderPath, name);

        // The new path swaps only the last segment: "a/b" renamed to "c" gives "a/c", and modules
        // move from "a/b" to "a/c".
        var newFolderNames = oldFolderNames.SkipLast(1).ToList();
        newFolderNames.Add(name);
        string toFolderPath = string.Join('/', newFolderNames);

        await _solutionFileManager.MoveModulesToFolderAsync(solutionPath,folderPath,toFolderPath);
    }

    /// <summary>
    /// A null or empty target means the solution root.
    /// </summary>
    public async Task MoveFolderAsync(string solutionPath, string folderPath, string? toFolderPath = null)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var solution = await _solutionStore.GetAsync(solutionPath);

        var oldFolderNames = folderPath.Split('/');

        if (!FolderExists(solution, oldFolderNames))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound",
                logLevel: LogLevel.Information);
        }

        if (string.IsNullOrEmpty(toFolderPath))
        {
            // A single-segment folder already sits at the root, so moving it there changes
            // nothing.
            if (oldFolderNames.Length == 1)
            {
                return;
            }

            // The empty target is passed through, so the file manager receives a root move.
            await _solutionFileManager.MoveFolderAsync(solutionPath, folderPath, toFolderPath);

            return;
        }

        var newFolderNames = string.IsNullOrEmpty(toFolderPath) ? [] : toFolderPath.Split('/');

        if (!FolderExists(solution, newFolderNames))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound",
                logLevel: LogLevel.Information);
        }

        // Rejects a target that is the source path or lies below it. This covers moving a folder
        // into itself or into one of its descendants.
        if (toFolderPath == folderPath || toFolderPath.StartsWith(folderPath.EnsureEndsWith('/')))
        {
            throw new AbpStudioException("AbpStudio:ModuleNameRequiredForImportInfo",
                logLevel: LogLevel.Information);
        }

        // The source's parent path is derived so that a move to where the folder already is can be
        // skipped: for "a/b/c" the parent is "a/b", and for "a" it is "".
        var parentFolderPath = oldFolderNames.Length == 1
            ? ""
            : string.Join('/', oldFolderNames.Take(oldFolderNames.Length - 1));

        if (parentFolderPath.Equals(toFolderPath))
        {
            return;
        }

        await _solutionFileManager.MoveFolderAsync(solutionPath, folderPath, toFolderPath);
    }

    /// <summary>
    /// Deleting a folder that does not exist returns silently, so repeated deletes are harmless.
    /// </summary>
    public async Task DeleteFolderAsync(string solutionPath, string folderPath)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var solutionInfo = await GetSolutionAsync(solutionPath);

        if (!FolderExists(solutionInfo, folderPath.Split('/')))
        {
            return;
        }

        // The folder is removed first, and then every module that lived in it or under it is
        // detached from the solution.
        await _solutionFileManager.DeleteFolderAsync(solutionPath, folderPath);

        // Matching uses the folder path plus a trailing slash, so deleting "a" catches modules in
        // "a" and "a/b" but not "ab". Modules with a blank folder sit at the root and are never
        // matched.
        var removedModuleNames = solutionInfo.Modules
                                    .Where(x => !string.IsNullOrWhiteSpace(x.Value.Folder) &&
                                                (x.Value.Folder == folderPath ||
                                                 x.Value.Folder.StartsWith(folderPath.EnsureEndsWith('/'))))?
                                    .Select(x => ModuleHelper.GetNameFromPath(x.Value.Path)).ToList() ??
                                [];

        foreach (var removedModuleName in removedModuleNames)
        {
            await _solutionFileManager.RemoveModuleAsync(
                solutionPath,
                removedModuleName);
        }
    }

    /// <summary>
    /// The module file must exist on disk. Modules are identified by the name derived from their
    /// path, so a second module with the same name is either skipped or rejected depending on
    /// skipExisting.
    /// </summary>
    public async Task AddModuleAsync(string solutionPath, string modulePath, string? folderPath = null,
        bool createFolderIfNotExist = false, bool skipExisting = false)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));
        if (!FileSystem.File.Exists(modulePath))
        {
            throw new AbpStudioException("AbpStudio:ModuleNotFound",
                logLevel: LogLevel.Information);
        }

        var solutionInfo = await GetSolutionAsync(solutionPath);

        if (!string.IsNullOrWhiteSpace(folderPath))
        {
            // With createFolderIfNotExist set, missing folder levels are created instead of
            // causing a FolderNotFound error.
            if (createFolderIfNotExist)
            {
                await CreateFolderAsync(solutionPath, folderPath);
            }
            else if (!FolderExists(solutionInfo, folderPath.Split('/')))
            {
                throw new AbpStudioException("AbpStudio:FolderNotFound",
                    logLevel: LogLevel.Information);
            }
        }

        var moduleName = ModuleHelper.GetNameFromPath(modulePath);

        if (solutionInfo.Modules.ContainsKey(moduleName))
        {
            if (skipExisting)
            {
                return;
            }

            throw new AbpStudioException("AbpStudio:ModuleAlreadyExistsInTheSolution",
                logLevel: LogLevel.Information).WithData("Module", moduleName);
        }

        // The module is stored relative to the solution path, with platform path separators
        // because forward slashes are not forced.
        var moduleRelativePath = PathHelper.GetRelativePath(
            solutionInfo.Path,
            modulePath,
            ensureForwardSlash: false
        );

        await _solutionFileManager.AddModuleAsync(
            solutionInfo.Path,
            moduleRelativePath,
            folderPath
        );
    }

    public async Task RemoveModuleAsync(string solutionPath, string moduleName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(moduleName, nameof(moduleName));

        var solutionInfo = await GetSolutionAsync(solutionPath);

        // The lookup is by module name, but the removal call receives the stored module path.
        if (!solutionInfo.Modules.TryGetValue(moduleName, out var moduleInfo))
        {
            throw new AbpStudioException("AbpStudio:ModuleNotFoundInTheSolution",
                logLevel: LogLevel.Information);
        }

        await _solutionFileManager.RemoveModuleAsync(solutionPath, moduleInfo.Path);
    }

    /// <summary>
    /// Collects ABP, ABP Studio and LeptonX package versions from the solution's project files and
    /// writes them to the solution's version record.
    /// </summary>
    public async Task AdjustVersionsAsync(string solutionPath)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));

        var solution = await GetSolutionAsync(solutionPath);

        string? abpVersion = null;
        string? abpStudioVersion = null;
        string? leptonXVersion = null;

        foreach (var module in solution.Modules.Values)
        {
            var moduleInfo = await _moduleStore.GetAsync(module.Path);

            foreach (var package in moduleInfo.Packages.Values)
            {
                // Each package's project file sits beside its .abppkg file: "src/App/App.abppkg"
                // becomes "src/App/App.csproj".
                var dependencies = await _csprojFileManager.GetDependencyListAsync(package.Path.RemovePostFix(".abppkg") + ".csproj");

                foreach (var dependency in dependencies.Where(x => x.Type == ReferenceType.Package))
                {
                    // The order of checks matters. "Volo.Abp.Studio.*" is tested before the
                    // general "Volo.Abp" prefix, and LeptonX names before it too, so neither is
                    // counted as a framework version.
                    if (dependency.Name.StartsWith("Volo.Abp.Studio",StringComparison.OrdinalIgnoreCase))
                    {
                        abpStudioVersion = dependency.Version;
                        continue;
                    }

                    if (dependency.Name.StartsWith("Volo.Abp", StringComparison.OrdinalIgnoreCase) &&
                        dependency.Name.Contains("LeptonX", StringComparison.OrdinalIgnoreCase))
                    {
                        leptonXVersion = dependency.Version;
                        continue;
                    }

                    if (dependency.Name.StartsWith("Volo.Abp", StringComparison.OrdinalIgnoreCase))
                    {
                        // A later match overwrites an earlier one, so the last ABP package scanned
                        // decides the version.
                        abpVersion = dependency.Version;
                    }
                }

                // The scan stops as soon as all three versions are known, at both the package and
                // the module level.
                if (abpVersion != null && abpStudioVersion != null && leptonXVersion != null)
                {
                    break;
                }
            }

            if (abpVersion != null && abpStudioVersion != null && leptonXVersion != null)
            {
                break;
            }
        }

        // When no ABP-related package is found at all, nothing is written.
        if (abpVersion == null && abpStudioVersion == null && leptonXVersion == null)
        {
            return;
        }

        await _solutionFileManager.AdjustVersionsAsync(
            solutionPath,
            abpFrameworkVersion: abpVersion,
            abpCommercialVersion: abpVersion,
            abpStudioVersion: abpStudioVersion,
            leptonXVersion: leptonXVersion
        );
    }

    /// <summary>
    /// Reads a Helm chart from a folder on disk, stores it with paths relative to the solution and
    /// returns it. Chart names must be unique within the solution.
    /// </summary>
    public async Task<HelmChartsInfo> AddChartAsync(string solutionPath, string folder)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(folder, nameof(folder));
        
        if (!FileSystem.Directory.Exists(folder))
        {
            throw new AbpStudioException(
                "AbpStudio:FolderNotFound",
                logLevel: LogLevel.Information);
        }

        var solution = await GetSolutionAsync(solutionPath);
        var newChart = await _helmChartManager.FindAsync(folder);

        if (solution.HelmInfo.Charts.Any(x => x.Name == newChart.Name))
        {
            throw new AbpStudioException(
                "AbpStudio:ChartAlreadyExistsInTheSolution",
                logLevel: LogLevel.Information).WithData("Chart", newChart.Name);
        }

        // The path rewrite changes newChart in place, so the returned object also carries the
        // relative paths.
        SetRelativePathsForChart(newChart, solution.Path);

        await _solutionFileManager.AddChartAsync(solution.Path, newChart);

        return newChart;
    }


    /// <summary>
    /// chart.Path is read relative to the solution file's directory, then the chart is re-read from
    /// disk and stored again.
    /// </summary>
    public async Task<HelmChartsInfo> RefreshChartAsync(string solutionPath, HelmChartsInfo chart)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNull(chart,nameof(chart));

        var path = FileSystem.Path.Combine(FileSystem.Path.GetDirectoryName(solutionPath)!, PathHelper.Normalize(chart.Path));

        if (!FileSystem.Directory.Exists(path))
        {
            throw new AbpStudioException(
                "AbpStudio:FolderNotFound",
                logLevel: LogLevel.Information);
        }

        var refreshedChart = await _helmChartManager.FindAsync(path);

        SetRelativePathsForChart(refreshedChart, solutionPath);

        await _solutionFileManager.RefreshChartAsync(solutionPath, refreshedChart);

        var solution = await GetSolutionAsync(solutionPath);
        // The stored chart is looked up again by its relative path after the write, and this
        // throws if none matches.
        return solution.HelmInfo.Charts.First(x => x.Path == refreshedChart.Path);
    }

    /// <summary>
    /// Passed straight through with no validation here.
    /// </summary>
    public async Task UpdateChartAsync(string solutionPath, string chartPath, HelmChartMetadataInfo metadata, List<string> services)
    {
        await _solutionFileManager.UpdateChartAsync(solutionPath, chartPath, metadata, services);
    }

    public async Task RemoveChartAsync(string solutionPath, string name)
    {
        await _solutionFileManager.RemoveChartAsync(solutionPath, name);
    }

    /// <summary>
    /// A null or blank folderPath moves the module to the root.
    /// </summary>
    public async Task MoveModuleAsync(string solutionPath, string moduleName,string? folderPath = null)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(moduleName, nameof(moduleName));

        var solution = await _solutionStore.GetAsync(solutionPath);

        if (!string.IsNullOrWhiteSpace(folderPath) && !FolderExists(solution, folderPath.Split('/')))
        {
            throw new AbpStudioException("AbpStudio:FolderNotFound",
                logLevel: LogLevel.Information);
        }

        if (!solution.Modules.ContainsKey(moduleName))
        {
            throw new AbpStudioException("AbpStudio:ModuleNotFoundInTheSolution",
                logLevel: LogLevel.Information);
        }

        // The comparison ignores case, and a module already at the root with a null target counts
        // as unchanged.
        if (string.Equals(solution.Modules[moduleName].Folder, folderPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await _solutionFileManager.MoveModuleToFolderAsync(solutionPath, moduleName, folderPath);
    }

    public async Task RenameModuleAsync(string solutionPath, string moduleName, string newModuleName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(moduleName, nameof(moduleName));
        Check.NotNullOrWhiteSpace(newModuleName, nameof(newModuleName));

        // The name comparison is ordinal, so a change of case alone still goes through to the file
        // manager.
        if (moduleName == newModuleName)
        {
            return;
        }

        var solution = await _solutionStore.GetAsync(solutionPath);

        if (!solution.Modules.ContainsKey(moduleName))
        {
            throw new AbpStudioException("AbpStudio:ModuleNotFoundInTheSolution",
                logLevel: LogLevel.Information);
        }

        await _solutionFileManager.RenameModuleAsync(solutionPath, moduleName, newModuleName);
    }

    public async Task RenameSolutionAsync(string solutionPath, string newSolutionName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(newSolutionName, nameof(newSolutionName));

        await _solutionFileManager.RenameSolutionAsync(solutionPath, newSolutionName);
    }

    /// <summary>
    /// Walks the nested folder tree from the root, one segment per level. An empty sequence returns
    /// true, meaning the root itself.
    /// </summary>
    private bool FolderExists(SolutionInfo solutionInfo, IEnumerable<string> folderPath)
    {
        var currentFolderModel = solutionInfo.Folders;

        foreach (var folderName in folderPath)
        {
            if (!currentFolderModel.Items.ContainsKey(folderName))
            {
                return false;
            }

            // Descends into the matched child so the next segment is looked up among that folder's
            // own sub-folders.
            currentFolderModel = currentFolderModel.Items[folderName];
        }

        return true;
    }

    /// <summary>
    /// Every entry must be a valid regular expression. All invalid ones are reported together, one
    /// per line, and nothing is saved if any fail.
    /// </summary>
    public async Task UpdateIgnoredHttpRequestUrlsAsync(string solutionPath, ISet<string> ignoredUrls)
    {
        // A null set skips validation and is passed to the file manager as-is.
        var invalidPatterns = ignoredUrls?.Where(x => !RegexHelper.IsValidPattern(x)).ToHashSet();

        if (invalidPatterns?.Count > 0)
        {
            throw new AbpStudioException(
                code: "AbpStudio:InvalidRegexPatterns",
                logLevel: LogLevel.Information
            ).WithData("Patterns",string.Join(Environment.NewLine, invalidPatterns));
        }

        await _solutionFileManager.UpdateIgnoredHttpRequestUrlsAsync(
            solutionPath,
            ignoredUrls
        );
    }

    /// <summary>
    /// Rewrites the chart's path and, recursively, all its sub-charts' paths relative to
    /// solutionPath, changing the objects in place.
    /// </summary>
    private void SetRelativePathsForChart(HelmChartsInfo chart, string solutionPath)
    {
        chart.Path = PathHelper.GetRelativePath(solutionPath,chart.Path,false);
        foreach (var childChart in chart.Charts)
        {
            SetRelativePathsForChart(childChart,solutionPath);
        }
    }

    public async Task UpdateMetadataAsync(string solutionPath, MetadataInfo metadata)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNull(metadata, nameof(metadata));

        await _solutionFileManager.UpdateMetadataAsync(solutionPath, metadata);
    }

    /// <summary>
    /// A null or whitespace name clears the default; any other name must match an existing run
    /// profile.
    /// </summary>
    public async Task UpdateDefaultRunProfileAsync(string solutionPath,string? defaultRunProfileName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));

        if (defaultRunProfileName.IsNullOrWhiteSpace())
        {
            await _solutionFileManager.RemoveDefaultRunProfileAsync(solutionPath);
            return;
        }

        var solution = await _solutionStore.GetAsync(solutionPath);

        if (!solution.RunProfiles.ContainsKey(defaultRunProfileName))
        {
            throw new AbpStudioException(
                code: "AbpStudio:RunProfileNotFoundInTheSolution",
                logLevel: LogLevel.Information
            );
        }

        await _solutionFileManager.UpdateDefaultRunProfileAsync(solutionPath,defaultRunProfileName);
    }

    /// <summary>
    /// Reads through the solution store, so every caller works on the store's current snapshot.
    /// </summary>
    private async Task<SolutionInfo> GetSolutionAsync(string solutionPath)
    {
        return await _solutionStore.GetAsync(solutionPath);
    }
}
