/*
 * Edits a JSON solution file in read-modify-write steps. Each public method loads the whole
 * document with GetJsonObjectAsync, changes one section (k8sProfiles, runProfiles, folders,
 * modules, helm.charts, versions, metadata, options or defaultRunProfile) in memory, and writes it
 * back. Profile entries store paths relative to the solution file, and the two profile file
 * managers handle the .abpk8s.json and .abprun.json files behind them. Most writers save through
 * SaveSolutionJsonObjectAsync, which also invalidates the solution store. Checks mostly run before
 * anything is saved, so a thrown error usually leaves the solution file unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Kubernetes.Helm;
using Volo.Abp.Studio.Kubernetes.Profiles;
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.RunProfiles;
using Newtonsoft.Json.Linq;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.Modules;
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Solutions;

/// <summary>
/// Registered as a transient ABP dependency, so each resolution gets a new instance. It keeps no
/// per-solution state between calls, because every method reloads the document through
/// GetJsonObjectAsync.
/// </summary>
public class SolutionFileManager : JsonFileManagerBase, ITransientDependency
{
    /// <summary>
    /// Told to invalidate a solution path after each write made through
    /// SaveSolutionJsonObjectAsync.
    /// </summary>
    private readonly ISolutionStore _solutionStore;
    /// <summary>
    /// Creates and moves the .abprun.json files that runProfiles entries point to, and writes their
    /// metadata.
    /// </summary>
    private readonly RunProfileFileManager _runProfileFileManager;
    /// <summary>
    /// Handles the .abpk8s.json files behind k8sProfiles entries: empty creation, config (context
    /// and namespace), metadata and moves.
    /// </summary>
    private readonly KubernetesProfileFileManager _kubernetesProfileFileManager;

    public SolutionFileManager(
        ISolutionStore solutionStore, 
        RunProfileFileManager runProfileFileManager, 
        KubernetesProfileFileManager kubernetesProfileFileManager) 
    {
        _solutionStore = solutionStore;
        _runProfileFileManager = runProfileFileManager;
        _kubernetesProfileFileManager = kubernetesProfileFileManager;
    }

    /// <summary>
    /// Writes a new solution that holds only a fresh random id and the "empty" template. A new Guid
    /// is generated on every call.
    /// </summary>
    public async Task CreateAsync(string solutionPath)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        
        // A missing parent directory is created. The check for an existing file only runs when the
        // directory already exists, because a newly created directory cannot contain it.
        if (!FileSystem.Directory.Exists(Path.GetDirectoryName(solutionPath)))
        {
            FileSystem.Directory.CreateDirectory(Path.GetDirectoryName(solutionPath)!);
        }
        else
        {
            if (FileSystem.File.Exists(solutionPath))
            {
                throw new AbpStudioException("AbpStudio:SolutionAlreadyExists")
                    .WithData("Path", solutionPath);
            }
        }

        // The JSON is assembled as text with four-space indentation instead of through a JObject.
        await SaveFileContentAsync(solutionPath, 
            "{" + Environment.NewLine +
            $"    \"id\": \"{Guid.NewGuid().ToString()}\"," + Environment.NewLine +
            "    \"template\": \"empty\"" + Environment.NewLine +
            "}");
    }

    /// <summary>
    /// Registers a Kubernetes profile under k8sProfiles as {"path": relative path} and makes sure
    /// its .abpk8s.json file exists. Context, namespace and metadata are written only when the file
    /// is created here; a file that already exists at profilePath is linked as it is.
    /// </summary>
    public async Task CreateKubernetesProfileAsync(string solutionPath, string profilePath, string profileName, string context, MetadataInfo metadata, 
        string @namespace)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(profileName, nameof(profileName));
        Check.NotNull(metadata, nameof(metadata));
        
        // The stored path is relative to the solution file. The update and delete methods resolve
        // it back against the solution's directory.
        var relativeProfilePath = PathHelper.GetRelativePath(solutionPath, profilePath, true);
            
        var solutionObject = await GetJsonObjectAsync(solutionPath);
            
        var kubernetesProfiles = solutionObject.GetOrCreateProperty("k8sProfiles");

        // Names must be unique within k8sProfiles. This check runs before the extension check, so
        // a duplicate name is reported even when the file name is also invalid.
        if (kubernetesProfiles.ContainsKey(profileName))
        {
            throw new AbpStudioException("AbpStudio:K8sProfileWithSameNameAlreadyExists");
        }
            
        if (!profilePath.EndsWith(".abpk8s.json"))
        {
            throw new AbpStudioException("AbpStudio:RunProfileInvalidFileName")
                .WithData("Name", FileSystem.Path.GetFileName(profilePath));
        }

        // The entry is added only in memory. If creating the profile file below throws, the save
        // never runs and the solution file keeps its old content.
        kubernetesProfiles.Add(profileName, new JObject(new JProperty("path",relativeProfilePath)));

        if (!FileSystem.File.Exists(profilePath))
        {
            // Config and metadata are written in this order, after the empty file has just been
            // created.
            await _kubernetesProfileFileManager.CreateEmptyAsync(profilePath);
            await _kubernetesProfileFileManager.CreateConfigAsync(profilePath,context,@namespace);
            await _kubernetesProfileFileManager.UpdateMetadataAsync(profilePath, metadata);
        }
        
        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }
    
    /// <summary>
    /// Renames a k8s profile entry and points it at profilePath. It then pushes the new context,
    /// namespace and metadata into the profile file, moving that file first when its path changed.
    /// </summary>
    public async Task UpdateKubernetesProfileAsync(string solutionPath, string oldProfileName, string newProfileName,
        string newContext, string newNamespace, MetadataInfo metadata, string profilePath)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(oldProfileName, nameof(oldProfileName));
        Check.NotNullOrWhiteSpace(newProfileName, nameof(newProfileName));
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        
        var relativeProfilePath = PathHelper.GetRelativePath(solutionPath, profilePath, true);
            
        var solutionObject = await GetJsonObjectAsync(solutionPath);

        // A missing k8sProfiles section and a missing oldProfileName are both reported as the
        // profile not existing.
        if (solutionObject["k8sProfiles"] is not JObject kubernetesProfiles || !kubernetesProfiles.ContainsKey(oldProfileName))
        {
            throw new AbpStudioException("AbpStudio:K8sProfileDoesntExists")
                .WithData("Name", oldProfileName);
        }
        
        if (!profilePath.EndsWith(".abpk8s.json"))
        {
            throw new AbpStudioException("AbpStudio:K8sProfileInvalidFileName")
                .WithData("Name", FileSystem.Path.GetFileName(profilePath));
        }

        // Keeping the same name is allowed; only renaming onto another existing profile is
        // rejected.
        if (kubernetesProfiles.ContainsKey(newProfileName) && oldProfileName != newProfileName)
        {
            throw new AbpStudioException("AbpStudio:K8sProfileWithSameNameAlreadyExists");
        }

        // Set only when the stored path differs from the new one. Below, it decides whether the
        // file is moved or updated in place.
        string? oldProfilePath = null;

        // After the rename, the entry is reachable only through newProfileName. The lookups that
        // follow depend on this order.
        kubernetesProfiles[oldProfileName].Rename(newProfileName);
        var pathToken = kubernetesProfiles[newProfileName]["path"];
        // An entry without a path just receives the new one, and no file is moved.
        if (pathToken == null)
        {
            ((JObject)kubernetesProfiles[newProfileName]!).Add("path", relativeProfilePath);
        }
        else if (relativeProfilePath != pathToken.ToString())
        {
            // Example: a stored "k8s/dev.abpk8s.json" differs from a new "k8s/test.abpk8s.json".
            // The old value is kept for the move, and the entry now holds the new one.
            oldProfilePath = pathToken.ToString();
            kubernetesProfiles[newProfileName]!["path"] = relativeProfilePath;
        }
        
        if (oldProfilePath != null)
        {
            // The stored path is normalized and joined to the solution's directory to locate the
            // current file.
            var normalizedPath = PathHelper.Normalize(oldProfilePath);

            var fullPath = Path.Combine(Path.GetDirectoryName(solutionPath) ?? "", normalizedPath);

            // When no file sits at the old location, nothing is moved and neither config nor
            // metadata is written. The entry change is still saved.
            if (FileSystem.File.Exists(fullPath))
            {
                await _kubernetesProfileFileManager.MoveAsync(fullPath, profilePath);
                await _kubernetesProfileFileManager.UpdateConfigAsync(profilePath,newContext,newNamespace);
                await _kubernetesProfileFileManager.UpdateMetadataAsync(profilePath,metadata);
            }
        }
        else
        {
            // The path is unchanged, so the file is updated where it is.
            await _kubernetesProfileFileManager.UpdateConfigAsync(profilePath,newContext,newNamespace);
            await _kubernetesProfileFileManager.UpdateMetadataAsync(profilePath,metadata);
        }
        
        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Removes a k8s profile entry and deletes its file. An absent section or unknown name returns
    /// without writing anything.
    /// </summary>
    public async Task DeleteKubernetesProfileAsync(string solutionPath, string profileName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(profileName, nameof(profileName));
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);

        if (solutionObject["k8sProfiles"] is not JObject kubernetesProfiles || !kubernetesProfiles.ContainsKey(profileName))
        {
            return;
        }

        var profilePath = kubernetesProfiles[profileName]?["path"]?.ToString();
        
        //Delete file
        if (profilePath != null)
        {
            // GetFullPath with a base directory resolves the stored relative path against the
            // solution's directory and collapses any ".." segments.
            var fullPath = FileSystem.Path.GetFullPath(PathHelper.Normalize(profilePath), FileSystem.Path.GetDirectoryName(solutionPath)!);
            // A file that is already gone is not an error; the entry is still removed.
            if (FileSystem.File.Exists(fullPath))
            {
                FileSystem.File.Delete(fullPath);
            }
        }
        
        kubernetesProfiles.Remove(profileName);
        
        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Adds a runProfiles entry that points at runProfilePath and creates the .abprun.json file if
    /// it is absent. Unlike the k8s case, metadata, when given, is also written into a file that
    /// already existed.
    /// </summary>
    public async Task CreateRunProfileAsync(string solutionPath, string runProfileName, string runProfilePath, MetadataInfo? metadata = null)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(runProfileName, nameof(runProfileName));
        Check.NotNullOrWhiteSpace(runProfilePath, nameof(runProfilePath));

        var runProfileRelativePath = PathHelper.GetRelativePath(solutionPath, runProfilePath, true);
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);

        var runProfiles = solutionObject.GetOrCreateProperty("runProfiles");

        // Duplicate names are rejected before the extension is checked.
        if (runProfiles.ContainsKey(runProfileName))
        {
            throw new AbpStudioException("AbpStudio:RunProfileWithSameNameAlreadyExists")
                .WithData("Name", runProfileName);
        }

        if (!runProfilePath.EndsWith(".abprun.json"))
        {
            throw new AbpStudioException("AbpStudio:RunProfileInvalidFileName")
                .WithData("Name", FileSystem.Path.GetFileName(runProfilePath));
        }

        // The entry has the shape {"path": relative path}. It reaches disk only with the final
        // save, after the file work below.
        runProfiles.Add(runProfileName, new JObject(new JProperty("path", runProfileRelativePath)));

        if (!FileSystem.File.Exists(runProfilePath))
        {
            await _runProfileFileManager.CreateEmptyAsync(runProfilePath);
        }

        if (metadata != null)
        {
            await _runProfileFileManager.UpdateMetadataAsync(runProfilePath, metadata);
        }

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Renames a run profile entry and repoints it to runProfilePath. The file is moved only when
    /// the path changed and nothing exists yet at the new location.
    /// </summary>
    public async Task UpdateRunProfileAsync(
        string solutionPath, string oldName, string newName, string runProfilePath, 
        MetadataInfo? metadata = null)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(oldName, nameof(oldName));
        Check.NotNullOrWhiteSpace(newName, nameof(newName));

        var runProfileRelativePath = PathHelper.GetRelativePath(solutionPath, runProfilePath, true);
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);

        // A missing runProfiles section and an unknown oldName are both reported as the profile
        // not existing.
        if (solutionObject["runProfiles"] is not JObject runProfiles || !runProfiles.ContainsKey(oldName))
        {
            throw new AbpStudioException("AbpStudio:RunProfileDoesntExists")
                .WithData("Name", oldName);
        }

        if (!runProfilePath.EndsWith(".abprun.json"))
        {
            throw new AbpStudioException("AbpStudio:RunProfileInvalidFileName")
                .WithData("Name", FileSystem.Path.GetFileName(runProfilePath));
        }

        // Renaming to the same name is allowed; only a clash with another existing profile throws.
        if (runProfiles.ContainsKey(newName) && oldName != newName)
        {
            throw new AbpStudioException("AbpStudio:RunProfileWithSameNameAlreadyExists")
                .WithData("Name", newName);
        }

        string? oldRunProfilePath = null;

        // After the rename, the entry is reached only through newName, which the following lookups
        // rely on.
        runProfiles[oldName].Rename(newName);
        var pathToken = runProfiles[newName]["path"];
        // An entry without a path gets the new one, and no move follows.
        if (pathToken == null)
        {
            ((JObject)runProfiles[newName]!).Add("path", runProfileRelativePath);
        }
        else if (runProfileRelativePath != pathToken.ToString())
        {
            oldRunProfilePath = pathToken.ToString();
            runProfiles[newName]!["path"] = runProfileRelativePath;
        }

        // If a file already exists at runProfilePath, it is kept and the old file stays where it
        // was. Only the entry is repointed.
        if (oldRunProfilePath != null && !FileSystem.File.Exists(runProfilePath))
        {
            var normalizedPath = PathHelper.Normalize(oldRunProfilePath);

            var fullPath = Path.Combine(Path.GetDirectoryName(solutionPath) ?? "", normalizedPath);

            // A missing old file is skipped without an error.
            if (FileSystem.File.Exists(fullPath))
            {
                await _runProfileFileManager.MoveAsync(fullPath, runProfilePath);
            }
        }

        // Metadata is always written to the new path, after any move has happened.
        if (metadata != null)
        {
            await _runProfileFileManager.UpdateMetadataAsync(runProfilePath, metadata);
        }

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }
    
    /// <summary>
    /// Sets entries under versions only for arguments that are not blank; other entries keep their
    /// stored values. Example: passing only abpStudioVersion changes versions.AbpStudio and leaves
    /// AbpFramework as it was.
    /// </summary>
    public async Task AdjustVersionsAsync(string solutionPath, string? abpFrameworkVersion = null, string? abpCommercialVersion = null, string? abpStudioVersion = null,
        string? leptonXVersion = null)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));

        var solutionObject = await GetJsonObjectAsync(solutionPath);

        var versions = solutionObject.GetOrCreateProperty("versions");

        if (!string.IsNullOrWhiteSpace(abpFrameworkVersion))
        {
            versions["AbpFramework"] = abpFrameworkVersion;
        }

        if (!string.IsNullOrWhiteSpace(abpCommercialVersion))
        {
            versions["AbpCommercial"] = abpCommercialVersion;
        }

        if (!string.IsNullOrWhiteSpace(abpStudioVersion))
        {
            versions["AbpStudio"] = abpStudioVersion;
        }

        if (!string.IsNullOrWhiteSpace(leptonXVersion))
        {
            versions["LeptonX"] = leptonXVersion;
        }

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Removes a run profile entry and deletes its file, in the same way as
    /// DeleteKubernetesProfileAsync.
    /// </summary>
    public async Task DeleteRunProfileAsync(string solutionPath, string runProfileName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(runProfileName, nameof(runProfileName));

        var solutionObject = await GetJsonObjectAsync(solutionPath);

        // With nothing to delete, the method returns early without saving.
        if (solutionObject["runProfiles"] is not JObject runProfiles || !runProfiles.ContainsKey(runProfileName))
        {
            return;
        }

        var runProfilePath = runProfiles[runProfileName]?["path"]?.ToString();

        // Delete run profile file
        if (runProfilePath != null)
        {
            // The stored relative path is resolved against the solution's directory, with ".."
            // segments collapsed.
            var fullPath = FileSystem.Path.GetFullPath(PathHelper.Normalize(runProfilePath), FileSystem.Path.GetDirectoryName(solutionPath)!);
            if (FileSystem.File.Exists(fullPath))
            {
                FileSystem.File.Delete(fullPath);
            }
        }

        // The entry is removed even when its file was missing.
        runProfiles.Remove(runProfileName);

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }
    
    /// <summary>
    /// Adds an empty folder node. Folders nest as {"items": {name: {"items": {...}}}} under
    /// "folders". The name is a slash path, and every part except the last must already exist.
    /// </summary>
    public async Task CreateFolderAsync(string solutionPath, string name)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);
        var foldersJson = solutionObject.GetOrCreateProperty("folders");
        
        var folderNames = name.Split('/');

        var targetFolderJson = foldersJson;
        // Walks to the parent. For "a/b/c" it goes through folders.items.a and then .items.b. If a
        // part is missing, the walk reaches null and the next lookup throws.
        for (var i = 0; i < folderNames.Length - 1; i++)
        {
            targetFolderJson = targetFolderJson["items"]![folderNames[i]] as JObject;
        }

        var folders = targetFolderJson.GetOrCreateProperty("items");
        
        // The last part becomes the new folder node inside the parent's items.
        folders.GetOrCreateProperty(folderNames.Last());
        
        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }
    
    /// <summary>
    /// Moves a folder node under another folder, or to the root when toFolderPath is blank. It then
    /// rewrites the folder of every module inside the moved subtree.
    /// </summary>
    public async Task MoveFolderAsync(string solutionPath, string folderPath, string? toFolderPath = null)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var solutionObject = await GetJsonObjectAsync(solutionPath);
        var folderNames = folderPath.Split('/');
        
        // The parent path is everything before the last segment; for "a/b" it is "a".
        var parentFolderPath = folderPath.Length == 1 
                                   ? "" 
                                   : string.Join('/', folderNames.Take(folderNames.Length - 1));

        // Starts at the root folders node. With no target, this is where the moved folder ends up.
        var toFolderObject = solutionObject.GetOrCreateProperty("folders");
        
        if (!string.IsNullOrWhiteSpace(toFolderPath))
        {
            var toFolderNames = toFolderPath.Split('/');
            // Each segment of toFolderPath steps one level down through an "items" object.
            foreach (var toFolderName in toFolderNames)
            {
                toFolderObject = toFolderObject["items"]![toFolderName] as JObject;
            }
        }

        // Walks the full folderPath, so folderObject ends at the folder being moved itself, not at
        // its parent.
        var folderObject = solutionObject.GetOrCreateProperty("folders"); 
        foreach (var name in folderNames)
        {
            folderObject = folderObject["items"]![name] as JObject;
        }
        
        // The node is first added to the target's items under its own name. It is then removed
        // from the items object it was found in, which is reached through Parent (its property)
        // and Parent.Parent.
        toFolderObject.GetOrCreateProperty("items").Add(folderNames.Last(), folderObject);

        (folderObject.Parent.Parent as JObject).Remove(folderNames.Last());
        
        // Module folders are stored as slash paths, so they must be rewritten to follow the moved
        // subtree.
        var modulesObject = solutionObject["modules"] as JObject;

        if (modulesObject != null)
        {
            foreach (var module in modulesObject)
            {
                if (module.Value is JObject moduleObject && moduleObject.ContainsKey("folder"))
                {
                    var moduleFolderPath = moduleObject.Property("folder")!.Value.ToString();
                    // The "/" suffix stops "a/bc" from matching a move of "a/b". The exact match
                    // covers modules placed directly in the folder.
                    if (moduleFolderPath == folderPath || moduleFolderPath.StartsWith(folderPath + "/"))
                    {
                        // Example: moving "a/b" into "x" gives parent "a". A module in "a/b/c"
                        // becomes "b/c" once the leading "a/" is removed, then "x/b/c". With no
                        // target it stays "b/c".
                        var newFolderPath = moduleFolderPath;
                        if (!string.IsNullOrEmpty(parentFolderPath))
                        {
                            newFolderPath = newFolderPath.RemovePreFix(parentFolderPath + "/");
                        }

                        if (!string.IsNullOrEmpty(toFolderPath))
                        {
                            newFolderPath = toFolderPath.EnsureEndsWith('/') + newFolderPath.Trim('/');
                        }
                        
                        // Trimming removes any slash left at either end by the prefix removal or
                        // the join before the folder is stored.
                        MoveModuleToFolder(solutionObject, module.Key, newFolderPath.Trim('/'));
                    }
                }
            }
        }
        
        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Removes a folder node together with its whole subtree. It then prunes an "items" object left
    /// empty, and the whole "folders" section when nothing remains in it.
    /// </summary>
    public async Task DeleteFolderAsync(string solutionPath, string folderPath)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var folderNames = folderPath.Split('/');
        var deletedFolderName = folderNames.Last();
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);
        var foldersObject = solutionObject["folders"] as JObject;
        
        var targetFolder = foldersObject;
        // SkipLast(1) stops the walk at the parent; for "a/b" it ends at the node for "a".
        foreach (var name in folderNames.SkipLast(1))
        {
            targetFolder = targetFolder["items"]![name] as JObject;
        }

        var targetFolderObject = targetFolder["items"] as JObject;
        targetFolderObject.Remove(deletedFolderName);
        
        // Example: deleting "a/b" when b was a's only child drops a's "items", which leaves a as
        // an empty object.
        if (!targetFolderObject.HasValues)
        {
            targetFolder.Remove("items");
        }
        
        // Removing the last top-level folder has already dropped the root's "items" above, so
        // "folders" is empty and is removed as well.
        if (!foldersObject.HasValues)
        {
            solutionObject.Remove("folders");
        }
        
        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Renames a folder's key within its parent's items object. Children stay under the same node.
    /// </summary>
    public async Task RenameFolderAsync(string solutionPath, string folderPath, string name)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        
        var folderNames = folderPath.Split('/');
        var renamedFolderName = folderNames.Last();
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);
        var foldersObject = solutionObject["folders"] as JObject;
        
        var targetFolder = foldersObject;
        // Walks to the parent folder node, as in DeleteFolderAsync.
        foreach (var _name in folderNames.SkipLast(1))
        {
            targetFolder = targetFolder["items"]![_name] as JObject;
        }
        
        var targetFolderObject = targetFolder["items"] as JObject;

        targetFolderObject.Property(renamedFolderName).Rename(name);
        
        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }
    
    /// <summary>
    /// Reassigns modules whose folder value equals fromFolder. Subfolders of fromFolder do not
    /// match.
    /// </summary>
    public async Task MoveModulesToFolderAsync(string solutionPath, string fromFolder, string toFolder)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));

        var solutionObject = await GetJsonObjectAsync(solutionPath);

        // Without a modules section, the method returns without saving.
        if (solutionObject["modules"] is not JObject moduleObjects)
        {
            return;
        }

        foreach (var module in moduleObjects)
        {
            // Entries that are not objects are skipped.
            if (module.Value is not JObject moduleObject)
            {
                continue;
            }
            
            // With an empty toFolder, modules whose folder equals fromFolder lose it. Otherwise only
            // modules whose folder equals fromFolder exactly are moved.
            if (string.IsNullOrEmpty(toFolder) && moduleObject.ContainsKey("folder") && moduleObject.Property("folder")!.Value.ToString() == fromFolder)
            {
                moduleObject.Remove("folder");
            }
            else if (moduleObject.Property("folder")?.Value.ToString() == fromFolder)
            {
                // Removing and re-adding replaces the old value and moves "folder" to the end of
                // the module's properties.
                moduleObject.Remove("folder");
                moduleObject.Add(new JProperty("folder", toFolder));
            }
        }
        
        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }
    
    /// <summary>
    /// Loads the solution, moves one module and saves it. A null or blank toFolder puts the module
    /// at the root.
    /// </summary>
    public async Task MoveModuleToFolderAsync(string solutionPath, string moduleName, string? toFolder = null)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(moduleName, nameof(moduleName));
        
        var solutionObject = MoveModuleToFolder(await GetJsonObjectAsync(solutionPath), 
            moduleName, 
            toFolder);

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Shared with MoveFolderAsync, which calls it for each affected module before a single save.
    /// The module must already exist: a missing modules section or name dereferences null. It
    /// returns the object it was given so the caller can pass it straight to the save.
    /// </summary>
    private JObject MoveModuleToFolder(JObject solutionObject, string moduleName, string? toFolder = null)
    {
        var moduleObject = (solutionObject["modules"] as JObject)![moduleName] as JObject;

        // Clearing first means a blank toFolder leaves no folder property at all.
        if (moduleObject!.Property("folder") != null)
        {
            moduleObject.Remove("folder");
        }

        if (!string.IsNullOrWhiteSpace(toFolder))
        {
            moduleObject.Add(new JProperty("folder", toFolder));
        }

        return solutionObject;
    }
    
    /// <summary>
    /// Adds a module entry keyed by the name derived from modulePath. The path is stored with
    /// forward slashes, together with an optional folder.
    /// </summary>
    public async Task AddModuleAsync(string solutionPath, string modulePath, string? folderPath = null)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));

        var moduleName = ModuleHelper.GetNameFromPath(modulePath);

        var solutionObject = await GetJsonObjectAsync(solutionPath);

        // The first module creates the section. The duplicate check applies only when the section
        // already existed, because a new one is empty.
        if (solutionObject["modules"] is not JObject moduleObjects)
        {
            moduleObjects = new JObject();
            solutionObject.Add("modules", moduleObjects);
        }
        else if (moduleObjects.Property(moduleName) != null)
        {
            throw new AbpStudioException("AbpStudio:ModuleAlreadyExistsInTheSolution")
                .WithData("Module", moduleName);
        }

        var moduleValue = new JObject
        {
            new JProperty("path", PathHelper.EnsureForwardSlash(modulePath))
        };

        // A blank folderPath means the root, so no folder property is written.
        if (!string.IsNullOrWhiteSpace(folderPath))
        {
            moduleValue.Add("folder", folderPath);
        }

        moduleObjects.Add(moduleName, moduleValue);

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }
    
    /// <summary>
    /// Removes the entry keyed by the name derived from the path, as in AddModuleAsync. A name that
    /// is not present changes nothing, but the file is still saved.
    /// </summary>
    public async Task RemoveModuleAsync(string solutionPath, string modulePath)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(modulePath, nameof(modulePath));

        var moduleName = ModuleHelper.GetNameFromPath(modulePath);

        var solutionObject = await GetJsonObjectAsync(solutionPath);

        if (solutionObject["modules"] is not JObject moduleObjects)
        {
            return;
        }

        moduleObjects.Remove(moduleName);

        // When the last module is removed, the whole section is dropped; AddModuleAsync recreates
        // it on demand.
        if (!moduleObjects.HasValues)
        {
            solutionObject.Remove("modules");
        }

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Renames a module's key and the file name in its path, then moves that file on disk.
    /// </summary>
    public async Task RenameModuleAsync(string solutionPath, string moduleName, string newModuleName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(moduleName, nameof(moduleName));
        Check.NotNullOrWhiteSpace(newModuleName, nameof(newModuleName));

        // An unchanged name returns before the solution is even read.
        if (moduleName == newModuleName)
        {
            return;
        }

        var solutionObject = await GetJsonObjectAsync(solutionPath);

        var moduleObjects = (solutionObject["modules"] as JObject)!;

        // Try to find the module
        if (moduleObjects.Property(moduleName) == null)
        {
            throw new AbpStudioException("AbpStudio:ModuleNotFoundInTheSolution");
        }

        // Check if the new name already exists
        if (moduleObjects.Property(newModuleName) != null)
        {
            throw new AbpStudioException("AbpStudio:ModuleAlreadyExistsInTheSolution")
                .WithData("Module", moduleName);
        }

        // Get the path of the module
        var moduleToken = moduleObjects[moduleName];
        // Only the file name part of the path is renamed, directory parts stay:
        // "Acme/Acme.abpmdl" renamed to "Shop" becomes "Acme/Shop.abpmdl".
        var modulePath = PathHelper.Normalize(moduleToken!.As<JObject>().Property("path")!.Value.ToString());

        // Calculate the new path
        var newModulePath = Path.Combine(Path.GetDirectoryName(modulePath) ?? "", Path.GetFileName(modulePath).Replace(moduleName, newModuleName));

        // Update the path in the solution file
        moduleToken!.As<JObject>().Property("path")!.Value = newModulePath;

        // Rename the key of the module in the solution file
        moduleToken.Rename(newModuleName);

        // Rename the main file of the module
        var solutionDirectory = FileSystem.Path.GetDirectoryName(solutionPath)!;
        // The disk checks run after the in-memory edits but before the move and the save. A thrown
        // error therefore leaves both the module file and the solution file as they were.
        var moduleFilePath = Path.Combine(solutionDirectory, modulePath);
        var newModuleFilePath = Path.Combine(solutionDirectory, newModulePath);
        if (!FileSystem.File.Exists(moduleFilePath))
        {
            
            throw new AbpStudioException("AbpStudio:AbpModuleFileNotFound")
                .WithData("Path", modulePath);
        }
        
        // A file already at the target path is reported as a duplicate module.
        if (FileSystem.File.Exists(newModuleFilePath))
        {
            throw new AbpStudioException("AbpStudio:ModuleAlreadyExistsInTheSolution")
                .WithData("Module", moduleName);
        }
        
        // The module file is moved before the solution is saved.
        FileSystem.File.Move(moduleFilePath, newModuleFilePath);

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Renames the solution file to newSolutionName plus ".abpsln" in the same directory, without
    /// touching its contents. The work is synchronous and is returned as a completed task.
    /// </summary>
    public Task RenameSolutionAsync(string solutionPath, string newSolutionName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(newSolutionName, nameof(newSolutionName));

        if (!FileSystem.File.Exists(solutionPath))
        {
            throw new AbpStudioException("AbpStudio:SolutionNotFound")
                .WithData("Path", solutionPath);
        }

        // Renaming to the current name returns without moving anything.
        if (SolutionHelper.GetNameFromPath(solutionPath) == newSolutionName)
        {
            return Task.CompletedTask;
        }

        var solutionDirectory = FileSystem.Path.GetDirectoryName(solutionPath)!;
        var newSolutionPath = Path.Combine(solutionDirectory, newSolutionName + ".abpsln");
        FileSystem.File.Move(solutionPath, newSolutionPath);
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds a chart and all its nested sub-charts under helm.charts, keyed by chart name.
    /// </summary>
    public async Task AddChartAsync(string solutionPath, HelmChartsInfo chart)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNull(chart, nameof(chart));

        var solutionObject = await GetJsonObjectAsync(solutionPath);

        var chartsObject = solutionObject
            .GetOrCreateProperty("helm")
            .GetOrCreateProperty("charts");

        // Only top-level names are checked here. Within a single sub-chart level, AddChart
        // replaces an earlier entry that has the same name.
        if (chartsObject[chart.Name] != null)
        {
            throw new AbpStudioException("AbpStudio:ChartAlreadyExistsInTheSolution")
                .WithData("Chart", chart.Name);
        }

        AddChart(chartsObject, chart);

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Finds a top-level chart by path rather than by name, so a chart whose name changed is still
    /// found. It then rekeys the chart under the new name and reconciles its sub-charts.
    /// </summary>
    public async Task RefreshChartAsync(string solutionPath, HelmChartsInfo chart)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNull(chart, nameof(chart));

        var solutionObject = await GetJsonObjectAsync(solutionPath);
        var chartsObject = solutionObject.GetOrCreateProperty("helm").GetOrCreateProperty("charts");

        // Try to find the existing chart object in the solution
        var existingChartObj = chartsObject.Properties()
            .FirstOrDefault(x => x.Value["path"]!.ToString() == chart.Path);

        if (existingChartObj == null)
        {
            throw new AbpStudioException("AbpStudio:ChartDoesntExistsInTheSolution")
                .WithData("Path", chart.Path);
        }

        // Remove and re-add the chart to update its properties
        existingChartObj.Remove();
        // Re-adding appends the chart at the end of helm.charts. If another chart already uses
        // chart.Name, that entry's value is replaced.
        chartsObject[chart.Name] = existingChartObj.Value;
        UpdateChart(chartsObject.Property(chart.Name)!, chart);

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Removes a top-level chart by name; an unknown name leaves the charts unchanged.
    /// </summary>
    public async Task RemoveChartAsync(string solutionPath, string name)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        var solutionObject = await GetJsonObjectAsync(solutionPath);

        var chartsObject = solutionObject
            .GetOrCreateProperty("helm")
            .GetOrCreateProperty("charts");

        chartsObject.Remove(name);

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Replaces the metadata and services of one chart, located by a slash path of chart names.
    /// </summary>
    public async Task UpdateChartAsync(
        string solutionPath,
        string chartPath,
        HelmChartMetadataInfo metadata,
        List<string> services)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(chartPath, nameof(chartPath));
        Check.NotNull(metadata, nameof(metadata));

        var solutionObject = await GetJsonObjectAsync(solutionPath);
        var chartsObject = solutionObject.GetOrCreateProperty("helm").GetOrCreateProperty("charts");

        // Find the chart object by its relative path
        var chartObject = FindTargetChart(chartsObject, chartPath);

        // Update metadata
        var metadataObject = chartObject.GetOrCreateProperty("metadata");
        // ToList takes a snapshot of the keys before any of them is removed.
        foreach (var key in metadataObject.Properties().Select(x => x.Name.ToString()).ToList())
        {
            if (!metadata.ContainsKey(key))
            {
                metadataObject.Remove(key);
            }
        }
        // Example: stored keys {a, b} with given keys {b, c}: a is removed, then b and c are set,
        // so the stored keys match the given ones.
        foreach (var pair in metadata)
        {
            metadataObject[pair.Key] = pair.Value;
        }

        // Update services
        var servicesArray = chartObject["services"] as JArray;
        // An existing array is cleared and refilled, even when the new list is empty. A missing
        // array is created only when there are services. Entries are written in sorted order.
        if (servicesArray != null)
        {
            servicesArray.RemoveAll();
            foreach (var service in services.OrderBy(x => x))
            {
                servicesArray.Add(service);
            }
        }
        else if (services.Any())
        {
            servicesArray = new JArray();
            chartObject.Add("services", servicesArray);
            foreach (var service in services.OrderBy(x => x))
            {
                servicesArray.Add(service);
            }
        }

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Recursively finds a chart object by its path.
    /// </summary>
    private JObject FindTargetChart(JObject chartsObj, string chartPath)
    {
        // A single segment is looked up directly at the current level, and a missing one throws.
        if (!chartPath.Contains("/"))
        {
            var chartProp = chartsObj[chartPath];
            if (chartProp == null)
            {
                throw new AbpStudioException("AbpStudio:ChartDoesntExistsInTheSolution")
                    .WithData("Path", chartPath);
            }
            return (JObject)chartProp;
        }

        // Example: "api/db" looks up "api" here, then recurses into api's "charts" object with
        // "db".
        var chartNames = chartPath.Split("/");
        var firstChart = chartsObj[chartNames.First()];
        if (firstChart == null || chartNames.Length == 1)
        {
            throw new AbpStudioException("AbpStudio:ChartDoesntExistsInTheSolution")
                .WithData("Path", chartPath);
        }
        var subChartObj = (JObject)firstChart["charts"];
        var newChartPath = string.Join("/", chartNames.Skip(1));
        return FindTargetChart(subChartObj, newChartPath);
    }

    /// <summary>
    /// Syncs a chart node's name and sub-charts with chart, matching sub-charts by path. Matched
    /// sub-charts are rekeyed under their current name and updated recursively. New ones are built
    /// by AddChart, and any whose path is no longer listed are removed.
    /// </summary>
    private void UpdateChart(JProperty chartProperty, HelmChartsInfo chart)
    {
        chartProperty.Value["name"] = chart.Name;

        // With no sub-charts, the "charts" object is removed entirely rather than left empty.
        if (!chart.Charts.Any())
        {
            chartProperty.Value["charts"]?.Remove();
            return;
        }

        var parentObj = ((JObject)chartProperty.Value).GetOrCreateProperty("charts");

        foreach (var subChart in chart.Charts)
        {
            var subChartObj = parentObj.Properties().FirstOrDefault(x => x.Value["path"]!.ToString() == subChart.Path);
            if (subChartObj == null)
            {
                AddChart(parentObj, subChart);
            }
            else
            {
                // Removing and re-adding places the sub-chart under subChart.Name, which may
                // differ from its old key.
                subChartObj.Remove();
                parentObj[subChart.Name] = subChartObj.Value;
                UpdateChart(parentObj.Property(subChart.Name)!, subChart);
            }
        }

        // ToList fixes the set before removal. Entries added above have listed paths, so they
        // stay.
        foreach (var subChartObject in parentObj.Properties().Where(subChartObj =>
                     !chart.Charts.Any(x => x.Path == subChartObj.Value["path"]!.ToString())).ToList())
        {
            parentObj.Remove(subChartObject.Name);
        }
    }

    /// <summary>
    /// Writes chart as {"name", "path"} plus a nested "charts" object built recursively. A chart
    /// with no sub-charts gets no "charts" key.
    /// </summary>
    private void AddChart(JObject mainObj, HelmChartsInfo chart)
    {
        var chartObj = new JObject
        {
            new JProperty("name", chart.Name),
            new JProperty("path", chart.Path)
        };

        // An existing entry with the same name is replaced, so the last of several equal names
        // wins.
        if (mainObj[chart.Name] != null)
        {
            mainObj.Remove(chart.Name);
        }
        mainObj.Add(chart.Name, chartObj);

        if (!chart.Charts.Any())
        {
            return;
        }

        // Sub-charts are collected in a detached object, which is attached as "charts" at the end.
        var subChartsObj = new JObject();

        foreach (var subChart in chart.Charts)
        {
            AddChart(subChartsObj, subChart);
        }

        chartObj.Add("charts", subChartsObj);
    }

    /// <summary>
    /// Stores the set as options.httpRequests.ignoredUrls, or removes that entry when the set is
    /// null or empty. The whole array is replaced on each call.
    /// </summary>
    public async Task UpdateIgnoredHttpRequestUrlsAsync(string solutionPath, ISet<string>? ignoredUrls)
    {
        var solutionObject = await GetJsonObjectAsync(solutionPath);

        if (ignoredUrls == null || !ignoredUrls.Any())
        {
            solutionObject.TryRemoveProperty("options:httpRequests:ignoredUrls");
        }
        else
        {
            var options = solutionObject.GetOrCreateProperty("options");
            var httpRequests = options.GetOrCreateProperty("httpRequests");
            httpRequests["ignoredUrls"] = new JArray(ignoredUrls);
        }

        await SaveSolutionJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Most writers end here. The file is written first, and only then is the store told to
    /// invalidate this path.
    /// </summary>
    private async Task SaveSolutionJsonObjectAsync(string solutionPath, JObject jsonObject)
    {
        await SaveJsonObjectAsync(solutionPath, jsonObject);
        await _solutionStore.InvalidateAsync(solutionPath);
    }

    /// <summary>
    /// Makes the solution's metadata match the given dictionary exactly. Keys missing from the
    /// dictionary are dropped, and the section is removed when it ends up empty.
    /// </summary>
    public async Task UpdateMetadataAsync(string solutionPath, MetadataInfo metadata)
    {
        Check.NotNull(solutionPath, nameof(solutionPath));
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);

        var metadataObject = solutionObject.GetOrCreateProperty("metadata");
        
        // ToList takes a snapshot of the keys before any of them is removed.
        foreach (var key in metadataObject.Properties().Select(x => x.Name.ToString()).ToList())
        {
            if (!metadata.ContainsKey(key))
            {
                metadataObject.Remove(key);
            }
        }

        foreach (var pair in metadata)
        {
            metadataObject[pair.Key] = pair.Value;
        }
        
        // Example: an empty dictionary removes every key, so the "metadata" property itself is
        // removed.
        if (metadataObject.Count == 0)
        {
            solutionObject.Property("metadata")?.Remove();
        }
        
        // Saved with SaveJsonObjectAsync directly, so this call does not invalidate the solution
        // store.
        await SaveJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Adds or overwrites defaultRunProfile with the given name. The name is not checked against
    /// runProfiles.
    /// </summary>
    public async Task UpdateDefaultRunProfileAsync(string solutionPath, string defaultRunProfileName)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        Check.NotNullOrWhiteSpace(defaultRunProfileName, nameof(defaultRunProfileName));
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);

        solutionObject["defaultRunProfile"] = defaultRunProfileName;

        // Saved without invalidating the solution store, as in UpdateMetadataAsync.
        await SaveJsonObjectAsync(solutionPath, solutionObject);
    }

    /// <summary>
    /// Clears the default by writing an empty string, so the key stays in the file.
    /// </summary>
    public async Task RemoveDefaultRunProfileAsync(string solutionPath)
    {
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        
        var solutionObject = await GetJsonObjectAsync(solutionPath);

        solutionObject["defaultRunProfile"] = string.Empty;

        await SaveJsonObjectAsync(solutionPath, solutionObject);
    }
}
