/*
 * Declares the asynchronous operations that change a solution: Kubernetes and run profiles,
 * folders, modules, Helm charts, renames, metadata, ignored HTTP request URLs, default run profile
 * and versions. Most members find the solution through its path. Each update method for a profile
 * takes both the old and the new name along with the new settings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Kubernetes.Helm;
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.Modules;

namespace Volo.Abp.Studio.Solutions;

public interface ISolutionManager
{
    Task CreateAsync(string path);

    /// <summary>
    /// Callers that omit overrideExisting pass true. The namespace parameter is written with @
    /// because namespace is a C# keyword.
    /// </summary>
    Task CreateKubernetesProfileAsync(string solutionId, string solutionPath, string profilePath, string profileName, string context,
        string @namespace, MetadataInfo metadata, Secrets.SecretInfo secrets, bool overrideExisting = true);
    
    /// <summary>
    /// Takes the old and new profile names plus the new context and namespace. Here profilePath is
    /// the last argument, while in the create call it is the third.
    /// </summary>
    Task UpdateKubernetesProfileAsync(string solutionId, string solutionPath, string oldProfileName, string newProfileName, string newContext,
        string newNamespace, MetadataInfo metadata, Secrets.SecretInfo secrets, string profilePath);

    Task DeleteKubernetesProfileAsync(string solutionPath, string profileName);
    
    Task CreateRunProfileAsync(string solutionId, string solutionPath, string runProfileName, string runProfilePath, Secrets.SecretInfo secrets, MetadataInfo metadata = null, bool overrideExisting = true);

    Task UpdateRunProfileAsync(string solutionId, string solutionPath, string oldName, string newName, Secrets.SecretInfo secrets, string runProfilePath, MetadataInfo metadata = null);

    Task DeleteRunProfileAsync(string solutionPath, string runProfileName);

    Task CreateFolderAsync(string solutionPath, string folderPath);

    Task RenameFolderAsync(string solutionPath, string folderPath, string name);

    Task MoveFolderAsync(string solutionPath, string folderPath, string toFolderPath);

    Task DeleteFolderAsync(string solutionPath, string folderPath);

    /// <summary>
    /// By default there is no target folder, no folder is created and skipExisting is false, so a
    /// bare call passes only the two paths.
    /// </summary>
    Task AddModuleAsync(string solutionPath, string modulePath, string folderPath = null, bool createFolderIfNotExist = false, bool skipExisting = false);

    Task RemoveModuleAsync(string solutionPath, string moduleName);

    Task AdjustVersionsAsync(string path);

    /// <summary>
    /// Adding and refreshing a chart both return a HelmChartsInfo, while updating and removing one
    /// return nothing.
    /// </summary>
    Task<HelmChartsInfo> AddChartAsync(string path, string folder);
    
    Task<HelmChartsInfo> RefreshChartAsync(string solutionPath, HelmChartsInfo chartInfo);
    
    Task UpdateChartAsync(string solutionPath, string chartPath,HelmChartMetadataInfo metadata, List<string> services);
    
    Task RemoveChartAsync(string solutionPath, string name);

    Task MoveModuleAsync(string solutionPath, string moduleName, string folderPath = null);

    Task RenameModuleAsync(string solutionPath, string moduleName, string newModuleName);

    Task RenameSolutionAsync(string solutionPath, string newSolutionName);

    Task UpdateIgnoredHttpRequestUrlsAsync(string solutionPath, ISet<string> ignoredUrls);

    Task UpdateMetadataAsync(string solutionPath, MetadataInfo metadata);

    Task UpdateDefaultRunProfileAsync(string solutionPath, string defaultRunProfileName);
}
