/*
 * Edits run-profile JSON files on disk: each public method loads the whole document with
 * GetJsonObjectAsync, changes one subtree ("applications", "tasks", "tools", "containers",
 * "folders" or "metadata") and writes the whole document back. Rooted project paths, working
 * directories and container files are stored relative to the profile file through PathHelper.
 * MoveAsync rewrites the stored relative application paths when the file moves to another
 * directory. Folders form a tree of nested "items" objects addressed by slash-separated names, and
 * applications point into it through a "folder" string. Folder edits save through
 * SaveProfileJsonObjectAsync, which also invalidates the run-profile store's entry for that file;
 * the other edits save without invalidating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.MetadataDefinitions;

namespace Volo.Abp.Studio.RunProfiles;

/// <summary>
/// Registered as transient through ABP's marker interface; it keeps no per-file state, since every
/// method rereads the file it is given.
/// </summary>
public class RunProfileFileManager : JsonFileManagerBase, ITransientDependency
{
    /// <summary>
    /// Its entry for a profile path is invalidated after folder and folder-assignment edits; it is
    /// not read anywhere in this class.
    /// </summary>
    private readonly IRunProfileStore _runProfileStore;

    public RunProfileFileManager(
        IRunProfileStore runProfileStore)
    {
        _runProfileStore = runProfileStore;
    }
    
    /// <summary>
    /// The checks run in order: an existing file throws first, then a name not ending in
    /// ".abprun.json" throws. Only after both pass is a missing parent directory created and the
    /// file written as an empty JSON object "{}".
    /// </summary>
    public async Task CreateEmptyAsync(string path)
    {
        Check.NotNull(path, nameof(path));

        if (FileSystem.File.Exists(path))
        {
            throw new AbpStudioException("AbpStudio:RunProfileAlreadyExistsInThePath", logLevel: LogLevel.Information)
                .WithData("Path", path);
        }

        if (!path.EndsWith(".abprun.json"))
        {
            throw new AbpStudioException("AbpStudio:RunProfileInvalidFileName", logLevel: LogLevel.Information)
                .WithData("Name", FileSystem.Path.GetFileName(path));
        }

        var dir = FileSystem.Path.GetDirectoryName(path);
        if (!FileSystem.Directory.Exists(dir))
        {
            FileSystem.Directory.CreateDirectory(dir);
        }
        
        await FileSystem.File.WriteAllTextAsync(path, "{}");
    }
    
    /// <summary>
    /// Adds a "dotnet-project" entry under "applications", keyed by name. Optional strings are
    /// stored only when non-empty, while "runnable" is always written. A duplicate name throws
    /// before anything is saved.
    /// </summary>
    public async Task AddDotnetApplicationAsync(
        string filePath, 
        string name, 
        string path, 
        string? launchUrl = null, 
        string? kubernetesService = null,
        string? folderPath = null,
        string? healthCheckEndpoint = null,
        string? healthUiEndpoint = null,
        bool runnable = true)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));
        Check.NotNull(path, nameof(path));
        
        var jRoot = await GetJsonObjectAsync(filePath);
        var jApplications = jRoot.GetOrCreateProperty("applications");

        // A duplicate name throws with the same message code as the CLI and tool add methods.
        if (jApplications[name] != null)
        {
            throw new AbpStudioException("AbpStudio:RunProfileApplicationAlreadyExist", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }

        // Only rooted paths are rewritten relative to the profile file; a relative path is kept as
        // given. Either kind then gets forward slashes before it is stored.
        if (FileSystem.Path.IsPathRooted(path))
        {
            path = PathHelper.GetRelativePath(filePath, path);
        }

        var newApplicationObject = new JObject
        {
            new JProperty("type", "dotnet-project"),
            new JProperty("path", PathHelper.EnsureForwardSlash(path))
        };

        if (!launchUrl.IsNullOrEmpty())
        {
            newApplicationObject.Add(new JProperty("launchUrl", launchUrl));
        }

        if (!kubernetesService.IsNullOrEmpty())
        {
            newApplicationObject.Add(new JProperty("kubernetesService", kubernetesService));
        }

        if (!healthCheckEndpoint.IsNullOrEmpty())
        {
            newApplicationObject.Add(new JProperty("healthCheckEndpoint", healthCheckEndpoint));
        }

        if (!healthUiEndpoint.IsNullOrEmpty())
        {
            newApplicationObject.Add(new JProperty("healthUiEndpoint", healthUiEndpoint));
        }

        if (!folderPath.IsNullOrEmpty())
        {
            newApplicationObject.Add(new JProperty("folder", folderPath));
        }
        
        // Unlike the optional strings, this is written for false as well as true, so every entry
        // added here carries an explicit "runnable".
        newApplicationObject.Add(new JProperty("runnable", runnable));

        jApplications.Add(name, newApplicationObject);
        
        await SaveJsonObjectAsync(filePath, jRoot);
    }
    
    /// <summary>
    /// Overwrites five fields of an existing entry. A null argument is written as a JSON null
    /// rather than omitted, and "type", "path" and "folder" are left as they were. The baseUrl
    /// argument lands in "launchUrl".
    /// </summary>
    public async Task UpdateDotnetApplicationAsync(
        string filePath, 
        string name,
        string? kubernetesService, 
        string? baseUrl, 
        string? healthCheckEndpoint,
        string? healthUiEndpoint, 
        bool isRunnable = true)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));
        
        var jRoot = await GetJsonObjectAsync(filePath);
        var jApplications = jRoot.GetOrCreateProperty("applications");
        var jApplication = jApplications[name];
        
        // An unknown application throws here, whereas UpdateToolAsync returns without writing for
        // an unknown tool.
        if (jApplication == null)
        {
            throw new AbpStudioException("AbpStudio:RunProfileApplicationDoesntExist", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }
        
        jApplication["kubernetesService"] = kubernetesService;
        jApplication["launchUrl"] = baseUrl;
        jApplication["healthCheckEndpoint"] = healthCheckEndpoint;
        jApplication["healthUiEndpoint"] = healthUiEndpoint;
        jApplication["runnable"] = isRunnable;

        await SaveJsonObjectAsync(filePath, jRoot);
    }
    
    /// <summary>
    /// Adds a "cli" entry under "applications". Only startCommand is required; the other fields
    /// appear only when non-empty.
    /// </summary>
    public async Task AddCliApplicationAsync(
        string filePath, 
        string name, 
        string startCommand, 
        string? stopCommand = null, 
        string? workingDirectory = null, 
        string? launchUrl = null, 
        string? folderPath = null)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));
        Check.NotNull(startCommand, nameof(startCommand));
        
        var jRoot = await GetJsonObjectAsync(filePath);
        var jApplications = jRoot.GetOrCreateProperty("applications");
        
        if (jApplications[name] != null)
        {
            throw new AbpStudioException("AbpStudio:RunProfileApplicationAlreadyExist", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }

        var newApplicationObject = new JObject()
        {
            new JProperty("type", "cli"),
            new JProperty("startCommand", startCommand)
        };

        if (!stopCommand.IsNullOrEmpty())
        {
            newApplicationObject.Add(new JProperty("stopCommand", stopCommand));
        }
        
        // A working directory is made relative only when it is rooted and non-empty, then stored
        // with forward slashes. For example, passing null or "" leaves the property out entirely.
        if (!workingDirectory.IsNullOrEmpty())
        {
            if (FileSystem.Path.IsPathRooted(workingDirectory))
            {
                workingDirectory = PathHelper.GetRelativePath(filePath, workingDirectory);
            }
            newApplicationObject.Add(new JProperty("workingDirectory", PathHelper.EnsureForwardSlash(workingDirectory)));
        }

        if (!launchUrl.IsNullOrEmpty())
        {
            newApplicationObject.Add(new JProperty("launchUrl", launchUrl));
        }
        
        if (!folderPath.IsNullOrEmpty())
        {
            newApplicationObject.Add(new JProperty("folder", folderPath));
        }

        jApplications.Add(name, newApplicationObject);

        await SaveJsonObjectAsync(filePath, jRoot);
    }

    /// <summary>
    /// Replaces the command, working-directory and launch-URL fields of an existing entry, writing
    /// JSON null for null arguments. A rooted working directory is made relative, but it is stored
    /// without EnsureForwardSlash.
    /// </summary>
    public async Task UpdateCliApplicationAsync(
        string filePath, 
        string name, 
        string? startCommand, 
        string? stopCommand, 
        string? workingDirectory, 
        string? launchUrl)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));
        
        var jRoot = await GetJsonObjectAsync(filePath);
        var jApplications = jRoot.GetOrCreateProperty("applications");
        var jApplication = jApplications[name];
        
        if (jApplication == null)
        {
            throw new AbpStudioException("AbpStudio:RunProfileApplicationDoesntExist", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }
        
        if (FileSystem.Path.IsPathRooted(workingDirectory))
        {
            workingDirectory = PathHelper.GetRelativePath(filePath, workingDirectory);
        }

        jApplication["startCommand"] = startCommand;
        jApplication["stopCommand"] = stopCommand;
        jApplication["workingDirectory"] = workingDirectory;
        jApplication["launchUrl"] = launchUrl;

        await SaveJsonObjectAsync(filePath, jRoot);
    }
    
    /// <summary>
    /// Registers a container file under "containers"/"files", keyed by its path, with an empty
    /// object as the value.
    /// </summary>
    public async Task AddDockerContainerAsync(string filePath, string path)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(path, nameof(path));
        
        var jRoot = await GetJsonObjectAsync(filePath);
        var jContainers = jRoot.GetOrCreateProperty("containers");
        var jDockerFiles = jContainers.GetOrCreateProperty("files");
        
        if (FileSystem.Path.IsPathRooted(path))
        {
            path = PathHelper.GetRelativePath(filePath, path);
        }
        
        // The duplicate check runs after a rooted path is made relative, so an absolute and a
        // relative spelling of the same file collide here.
        if (jDockerFiles[path] != null)
        {
            throw new AbpStudioException("AbpStudio:RunProfileApplicationAlreadyExist", logLevel: LogLevel.Information)
                .WithData("Name", path);
        }

        jDockerFiles.Add(path, new JObject());
        
        await SaveJsonObjectAsync(filePath, jRoot);
    }
    
    /// <summary>
    /// Adds a tool entry under "tools" with a mandatory "url". The optional values are written only
    /// when non-null, so an empty string is still stored, unlike the IsNullOrEmpty checks used for
    /// applications.
    /// </summary>
    public async Task AddToolAsync(
        string filePath, 
        string name, 
        string url, 
        string? relatedContainer = null,
        string? relatedKubernetesService = null,
        int? relatedKubernetesServicePort = null)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));
        Check.NotNull(url, nameof(url));
        
        var jRoot = await GetJsonObjectAsync(filePath);
        var jTools = jRoot.GetOrCreateProperty("tools");
        
        if (jTools[name] != null)
        {
            throw new AbpStudioException("AbpStudio:RunProfileApplicationAlreadyExist", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }
        
        // The empty object is inserted first and then filled through the indexer, so each later
        // assignment looks the entry up again by name.
        jTools.Add(name, new JObject());
        jTools[name]!["url"] = url;
        
        if (relatedContainer != null)
        {
            jTools[name]!["relatedContainer"] = relatedContainer;
        }
        if (relatedKubernetesService != null)
        {
            jTools[name]!["relatedKubernetesService"] = relatedKubernetesService;
        }
        if (relatedKubernetesServicePort.HasValue)
        {
            jTools[name]!["relatedKubernetesServicePort"] = relatedKubernetesServicePort;
        }
        
        await SaveJsonObjectAsync(filePath, jRoot);
    }
    
    /// <summary>
    /// Returns without writing when "applications" is missing, is not a JSON object, or lacks the
    /// name. Only an actual removal saves the file.
    /// </summary>
    public async Task RemoveApplicationAsync(string filePath, string name)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));

        var jRoot = await GetJsonObjectAsync(filePath);

        var jApplications = jRoot["applications"] as JObject;
        if (jApplications?[name] == null)
        {
            return;
        }
        
        jApplications.Remove(name);
        await SaveJsonObjectAsync(filePath, jRoot);
    }
    
    /// <summary>
    /// Mirrors RemoveApplicationAsync for the "tasks" section: an absent section or name is a
    /// silent no-op with no write.
    /// </summary>
    public async Task RemoveTaskAsync(string filePath, string name)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));

        var jRoot = await GetJsonObjectAsync(filePath);

        var jTasks = jRoot["tasks"] as JObject;
        if (jTasks?[name] == null)
        {
            return;
        }
        
        jTasks.Remove(name);
        await SaveJsonObjectAsync(filePath, jRoot);
    }

    /// <summary>
    /// Same pattern for "tools": nothing is written unless an entry is really removed.
    /// </summary>
    public async Task RemoveToolAsync(string filePath, string name)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));

        var jRoot = await GetJsonObjectAsync(filePath);

        var jTools = jRoot["tools"] as JObject;
        if (jTools?[name] == null)
        {
            return;
        }

        jTools.Remove(name);
        await SaveJsonObjectAsync(filePath, jRoot);
    }

    /// <summary>
    /// Unlike the application updates, an unknown tool is ignored with no exception. Because the
    /// method returns before saving, a "tools" object created by GetOrCreateProperty is not
    /// persisted.
    /// </summary>
    public async Task UpdateToolAsync(
        string filePath, 
        string name, 
        string url, 
        string? relatedContainer = null,
        string? relatedKubernetesService = null,
        int? relatedKubernetesServicePort = null)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));
        Check.NotNull(url, nameof(url));
        
        var jRoot = await GetJsonObjectAsync(filePath);
        var jTools = jRoot.GetOrCreateProperty("tools");
        if (jTools[name] == null)
        {
            return;
        }

        jTools[name]!["url"] = url;
        // Null related values become empty strings so the keys stay present, but a null port is
        // written as a JSON null.
        jTools[name]!["relatedContainer"] = relatedContainer ?? string.Empty;
        jTools[name]!["relatedKubernetesService"] = relatedKubernetesService ?? string.Empty;
        jTools[name]!["relatedKubernetesServicePort"] = relatedKubernetesServicePort;
        await SaveJsonObjectAsync(filePath, jRoot);
    }
    
    /// <summary>
    /// Removes a container file entry under either spelling of its path. The given string is tried
    /// first; if it is rooted, its relative form is tried too, because AddDockerContainerAsync
    /// stores rooted paths in relative form. The file is saved only when one of the two removals
    /// happened.
    /// </summary>
    public async Task RemoveContainerAsync(string filePath, string path)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(path, nameof(path));

        var jRoot = await GetJsonObjectAsync(filePath);
        var jContainers = jRoot["containers"] as JObject;

        if (jContainers == null)
        {
            return;
        }
        
        var jFiles = jContainers["files"] as JObject;
        var pathDeleted = false;
        
        // When "files" is missing, both lookups short-circuit to null and nothing is removed or
        // saved.
        if (jFiles?[path] != null)
        {
            pathDeleted = true;
            jFiles.Remove(path);
        }

        string? relativePath = null;
        
        if (FileSystem.Path.IsPathRooted(path))
        {
            relativePath = PathHelper.GetRelativePath(filePath, path);
        }
        
        if (relativePath != null)
        {
            if (jFiles?[relativePath] != null)
            {
                pathDeleted = true;
                jFiles.Remove(relativePath);
            }
        }

        if (pathDeleted)
        {
            await SaveJsonObjectAsync(filePath, jRoot);
        }
    }

    /// <summary>
    /// Sets "serviceName" inside "containers", next to the "files" map, creating the "containers"
    /// object if needed.
    /// </summary>
    public async Task UpdateDockerServiceNameAsync(string filePath, string serviceName)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(serviceName, nameof(serviceName));

        var jRoot = await GetJsonObjectAsync(filePath);
        var jContainers = jRoot.GetOrCreateProperty("containers");

        jContainers["serviceName"] = serviceName;

        await SaveJsonObjectAsync(filePath, jRoot);
    }
    
    /// <summary>
    /// Moves a profile to a new path. Both existence checks run before anything is read. The
    /// content is loaded and its relative paths are rebased in memory, then the old file is deleted
    /// and the new one written. The store is not invalidated here.
    /// </summary>
    public async Task MoveAsync(string oldPath, string newPath)
    {
        Check.NotNull(oldPath, nameof(oldPath));
        Check.NotNull(newPath, nameof(newPath));

        if (!FileSystem.File.Exists(oldPath))
        {
            throw new AbpStudioException("AbpStudio:RunProfileDoesntExists", logLevel: LogLevel.Information)
                .WithData("Name", oldPath);
        }
        
        if (FileSystem.File.Exists(newPath))
        {
            throw new AbpStudioException("AbpStudio:RunProfileAlreadyExistsInThePath", logLevel: LogLevel.Information)
                .WithData("Path", newPath);
        }
        
        var jRoot = await GetJsonObjectAsync(oldPath);

        UpdateRelativePaths(jRoot, oldPath, newPath);
        
        FileSystem.File.Delete(oldPath);

        await SaveJsonObjectAsync(newPath, jRoot);
    }

    /// <summary>
    /// When the directory is unchanged, every stored relative path still resolves the same way, so
    /// nothing is rewritten.
    /// </summary>
    private void UpdateRelativePaths(JObject jRoot, string oldPath, string newPath)
    {
        if (FileSystem.Path.GetDirectoryName(oldPath) == FileSystem.Path.GetDirectoryName(newPath))
        {
            return;
        }

        var jApplications = jRoot["applications"] as JObject;
        var jApplicationProperties = jApplications?.Properties();

        if (jApplicationProperties == null)
        {
            return;
        }
        
        // Only application entries are rebased, using their "path" and "workingDirectory". Task
        // working directories and container file keys are left as stored.
        foreach (var jProperty in jApplicationProperties)
        {
            UpdateRelativePathOfProperty(oldPath, newPath, jProperty, "path");
            UpdateRelativePathOfProperty(oldPath, newPath, jProperty, "workingDirectory");
        }
    }

    /// <summary>
    /// Resolves a stored relative value against the old profile's directory, then re-expresses it
    /// relative to the new profile. For example, an old directory "/s/a" with "../src/App" gives
    /// Combine "/s/a/../src/App", and GetFullPath turns that into "/s/src/App" before PathHelper
    /// relativizes it against newPath. Missing properties and rooted values are skipped.
    /// </summary>
    private void UpdateRelativePathOfProperty(string oldPath, string newPath, JProperty jApplication, string propertyName)
    {
        var propertyPath = jApplication.Value[propertyName]?.ToString();
        
        if (propertyPath == null || FileSystem.Path.IsPathRooted(propertyPath))
        {
            return;
        }

        propertyPath = PathHelper.Normalize(propertyPath);
        var absolutePath = FileSystem.Path.GetFullPath(FileSystem.Path.Combine(FileSystem.Path.GetDirectoryName(oldPath), propertyPath));
        var newNormalizedPath = PathHelper.GetRelativePath(newPath, absolutePath);
        jApplication.Value[propertyName] = PathHelper.EnsureForwardSlash(newNormalizedPath);
    }
    
    /// <summary>
    /// Creates the folder named by the last segment of a slash path inside its parent's "items".
    /// For example, "a/b/c" walks folders.items.a, then a.items.b, and gets or creates b.items.c.
    /// Every parent must already exist: a missing one makes the walk hit null and throw. An
    /// existing folder is left as it is.
    /// </summary>
    public async Task CreateFolderAsync(string profilePath, string name)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        
        var jRoot = await GetJsonObjectAsync(profilePath);
        var jFolders = jRoot.GetOrCreateProperty("folders");
        var folders = name.Split('/');
        var folderObject = jFolders;
        
        for (var i = 0; i < folders.Length - 1; i++)
        {
            folderObject = (folderObject["items"] as JObject)![folders[i]] as JObject;
        }

        var jLastFolder = folderObject!.GetOrCreateProperty("items");
        jLastFolder.GetOrCreateProperty(folders.Last());

        // Saving through this helper also invalidates the store entry for the profile.
        await SaveProfileJsonObjectAsync(profilePath, jRoot);
    }
    
    /// <summary>
    /// Walks to the parent of the folder, then renames its key inside the parent's "items". For
    /// example, folderPath "a/b" with name "c" renames key "b" under a.items to "c". The "folder"
    /// strings of applications are not updated here.
    /// </summary>
    public async Task RenameFolderAsync(string profilePath, string folderPath, string name)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        
        var folderNames = folderPath.Split('/');
        var renamedFolderName = folderNames.Last();
        var jRoot = await GetJsonObjectAsync(profilePath);
        var jFolders = (JObject)jRoot["folders"];

        foreach (var folderName in folderNames.SkipLast(1))
        {
            jFolders = (JObject)((JObject)jFolders["items"])[folderName];
        }

        var itemsJObject = (jFolders["items"] as JObject)!;
        itemsJObject.Property(renamedFolderName).Rename(name);

        await SaveProfileJsonObjectAsync(profilePath, jRoot);
    }
    
    /// <summary>
    /// Saves the file even when no application matched; only a missing "applications" object skips
    /// the write.
    /// </summary>
    public async Task MoveApplicationsToFolderAsync(string profilePath, string fromFolder, string toFolder)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));

        var jRoot = await GetJsonObjectAsync(profilePath);
        var jApplications = jRoot["applications"] as JObject;
        
        if (jApplications == null)
        {
            return;
        }
        
        foreach (var property in jApplications)
        {
            var jApplication = property.Value as JObject;

            if (jApplication is null)
            {
                continue;
            }
            
            // An empty toFolder clears "folder" from the applications whose folder equals
            // fromFolder. Otherwise only an exact string match on fromFolder is moved, so
            // applications in subfolders are not matched.
            if (string.IsNullOrEmpty(toFolder) && jApplication.ContainsKey("folder") && jApplication.Property("folder")!.Value.ToString() == fromFolder)
            {
                jApplication.Remove("folder");
            }
            else if (jApplication.Property("folder")?.Value.ToString() == fromFolder)
            {
                jApplication.Remove("folder");
                jApplication.Add(new JProperty("folder", toFolder));
            }
        }

        await SaveProfileJsonObjectAsync(profilePath, jRoot);
    }
    
    /// <summary>
    /// Removes the folder and its whole subtree from the parent's "items" and prunes containers
    /// left empty. For example, deleting the only top-level folder empties folders.items, so
    /// "items" is removed, then "folders" has no values and is removed from the root. Applications
    /// still naming the deleted folder keep their "folder" value.
    /// </summary>
    public async Task DeleteFolderAsync(string profilePath, string folderPath)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var folderNames = folderPath.Split('/');
        var deletedFolderName = folderNames.Last();
        var jRoot = await GetJsonObjectAsync(profilePath);
        var jFolders = (JObject)jRoot["folders"];
        var jParentFolder = jFolders;

        foreach (var folderName in folderNames.SkipLast(1))
        {
            jParentFolder = (JObject)((JObject)jParentFolder["items"])[folderName];
        }

        var jItems = (jParentFolder["items"] as JObject)!;
        jItems.Remove(deletedFolderName);
        
        if (!jItems.HasValues)
        {
            jParentFolder.Remove("items");
        }

        if (!jFolders.HasValues)
        {
            jRoot.Remove("folders");
        }

        await SaveProfileJsonObjectAsync(profilePath, jRoot);
    }

    /// <summary>
    /// Moves a folder subtree under toFolderPath, or to the top level when that is null or
    /// whitespace, then rebases the "folder" strings of the applications inside it. Both the source
    /// and the target paths must already exist in the tree.
    /// </summary>
    public async Task MoveFolderAsync(string profilePath, string folderPath, string? toFolderPath = null)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(folderPath, nameof(folderPath));

        var jRoot = await GetJsonObjectAsync(profilePath);

        var folderNames = folderPath.Split('/');
        // This holds the source path without its last segment, or "" for a top-level folder.
        // Multi-character single names such as "ab" also end up as "", because Take(0) joins to an
        // empty string.
        var parentFolder = folderPath.Length == 1 ? "" : string.Join('/', folderNames.Take(folderNames.Length - 1));
        var targetFolderObject = jRoot.GetOrCreateProperty("folders");

        if (!string.IsNullOrWhiteSpace(toFolderPath))
        {
            foreach (var to in toFolderPath.Split('/'))
            {
                targetFolderObject = targetFolderObject["items"]![to] as JObject;
            }
        }
        
        var folderObject = jRoot.GetOrCreateProperty("folders");
        foreach (var from in folderNames)
        {
            folderObject = folderObject["items"]![from] as JObject;
        }

        // Json.NET copies a token that already has a parent when it is added elsewhere.
        // folderObject therefore still refers to the original, and Parent.Parent (the old "items"
        // object owning its property) is where the original entry is removed.
        targetFolderObject!.GetOrCreateProperty("items").Add(folderNames.Last(), folderObject);
        ((folderObject!.Parent!.Parent as JObject)!).Remove(folderNames.Last());
        
        // Applications are rebased after the tree change, and only those whose folder equals
        // folderPath or starts with folderPath plus "/" are touched.
        var jApplications = jRoot["applications"] as JObject;

        if (jApplications != null)
        {
            foreach (var property in jApplications)
            {
                if (property.Value is JObject jApplication && jApplication.ContainsKey("folder"))
                {
                    var currentFolder = jApplication.Property("folder")!.Value.ToString();

                    // Application folders are rebased by string. For example, moving "a/b" into
                    // "x" gives parentFolder "a", so an application in "a/b/c" becomes "b/c" and
                    // then "x/b/c". With no toFolderPath it stays "b/c".
                    if (currentFolder == folderPath || currentFolder.StartsWith(folderPath + "/"))
                    {
                        var newFolder = currentFolder;

                        if (!string.IsNullOrEmpty(parentFolder))
                        {
                            newFolder = newFolder.RemovePreFix(parentFolder + "/");
                        }

                        if (!string.IsNullOrEmpty(toFolderPath))
                        {
                            newFolder = toFolderPath.EnsureEndsWith('/') +  newFolder.Trim('/');
                        }
                        
                        // Trim removes any stray leading or trailing slash left by the prefix
                        // removal or concatenation before the value is stored.
                        MoveApplicationToFolder(jRoot, property.Key, newFolder.Trim('/'));
                    }
                }
            }
        }

        await SaveProfileJsonObjectAsync(profilePath, jRoot);
    }
    
    /// <summary>
    /// Moves one application into toFolder, or out of every folder when toFolder is blank, then
    /// saves and invalidates the store entry.
    /// </summary>
    public async Task MoveApplicationToFolderAsync(string profilePath, string applicationName, string toFolder)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(applicationName, nameof(applicationName));

        var jRoot = await GetJsonObjectAsync(profilePath);
        var jProfile = MoveApplicationToFolder(jRoot, applicationName, toFolder);
        
        await SaveProfileJsonObjectAsync(profilePath, jProfile);
    }

    /// <summary>
    /// Edits the object in place and returns that same object. A missing "applications" object or
    /// application name throws a NullReferenceException. The old "folder" is removed first, so a
    /// blank toFolder leaves the application at the root with no "folder" key.
    /// </summary>
    private JObject MoveApplicationToFolder(JObject profileObject, string applicationName, string? toFolder = null)
    {
        var jApplication = (profileObject["applications"] as JObject)![applicationName] as JObject;

        if (jApplication!.Property("folder") != null)
        {
            jApplication.Remove("folder");    
        }

        if(!string.IsNullOrWhiteSpace(toFolder))
        {
            jApplication.Add(new JProperty("folder", toFolder));
        }

        return profileObject;
    }

    /// <summary>
    /// The store is invalidated only after the write has completed.
    /// </summary>
    private async Task SaveProfileJsonObjectAsync(string profilePath, JObject jsonObject)
    {
        await SaveJsonObjectAsync(profilePath, jsonObject);
        await _runProfileStore.InvalidateAsync(profilePath);
    }
    
    /// <summary>
    /// Makes "metadata" mirror the given dictionary: keys absent from it are removed and every key
    /// present is set, so a metadata object with no entries empties the section.
    /// </summary>
    public async Task UpdateMetadataAsync(string path, MetadataInfo metadata)
    {
        Check.NotNull(path, nameof(path));
        
        var jRoot = await GetJsonObjectAsync(path);
        var jMetadata = jRoot.GetOrCreateProperty("metadata");

        //Remove the deleted properties.
        foreach (var key in jMetadata.Properties().Select(x => x.Name.ToString()).ToList())
        {
            if (!metadata.ContainsKey(key))
            {
                jMetadata.Remove(key);
            }
        }
        
        //Update the existing and add the new ones.
        foreach (var metadataItem in metadata)
        {
            jMetadata[metadataItem.Key] = metadataItem.Value;
        }

        await SaveJsonObjectAsync(path, jRoot);
    }
    
    /// <summary>
    /// Writes execution.order for one application, creating "execution" if needed. An unknown
    /// application, or a missing "applications" section, is a silent no-op.
    /// </summary>
    public async Task UpdateApplicationExecutionInfosAsync(string profilePath, string applicationName, RunnableApplicationExecutionInfo executionInfo)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(applicationName, nameof(applicationName));
        Check.NotNull(executionInfo, nameof(executionInfo));
        
        var jRoot = await GetJsonObjectAsync(profilePath);
        var jApplication = jRoot["applications"]?[applicationName] as JObject;

        if (jApplication == null)
        {
            return;
        }

        var jExecution = jApplication.GetOrCreateProperty("execution");
        jExecution["order"] = executionInfo.Order;

        await SaveJsonObjectAsync(profilePath, jRoot);
    }
    
    /// <summary>
    /// Same update for a folder, walking "items" by slash path. Unlike the application version, a
    /// missing folder throws during the walk rather than returning. Neither method invalidates the
    /// store.
    /// </summary>
    public async Task UpdateFolderExecutionInfosAsync(string profilePath, string folder, RunnableApplicationExecutionInfo executionInfo)
    {
        Check.NotNullOrWhiteSpace(profilePath, nameof(profilePath));
        Check.NotNullOrWhiteSpace(folder, nameof(folder));
        Check.NotNull(executionInfo, nameof(executionInfo));

        var jRoot = await GetJsonObjectAsync(profilePath);
        var jFolder = jRoot.GetOrCreateProperty("folders");

        foreach (var folderName in folder.Split('/'))
        {
            jFolder = jFolder["items"]![folderName] as JObject;
        }

        var jExecution = jFolder!.GetOrCreateProperty("execution");
        jExecution["order"] = executionInfo.Order;

        await SaveJsonObjectAsync(profilePath, jRoot);
    }
    
    /// <summary>
    /// Adds a "cli" task under "tasks". "runOnSolutionOpen" is always written. The start command is
    /// checked for null but stored only when non-empty, so an empty string yields a task without
    /// "startCommand".
    /// </summary>
    public async Task AddTaskAsync(
        string filePath,
        string name,
        string startCommand,
        bool runOnSolutionOpen,
        string? stopCommand,
        string? workingDirectory,
        string? folderPath = null)
    {
        Check.NotNull(filePath, nameof(filePath));
        Check.NotNull(name, nameof(name));
        Check.NotNull(startCommand, nameof(startCommand));
        
        var jRoot = await GetJsonObjectAsync(filePath);
        var jTasks = jRoot.GetOrCreateProperty("tasks");
        
        if (jTasks[name] != null)
        {
            throw new AbpStudioException("AbpStudio:RunProfileTaskAlreadyExist", logLevel: LogLevel.Information)
                .WithData("Name", name);
        }

        var newTaskObject = new JObject()
        {
            new JProperty("type", "cli"),
            new JProperty("runOnSolutionOpen", runOnSolutionOpen)
        };

        if (!startCommand.IsNullOrEmpty())
        {
            newTaskObject.Add(new JProperty("startCommand", startCommand));
        }
        
        if (!stopCommand.IsNullOrEmpty())
        {
            newTaskObject.Add(new JProperty("stopCommand", stopCommand));
        }
        
        // A rooted working directory is made relative to the profile file and stored with forward
        // slashes, the same as for CLI applications.
        if (!workingDirectory.IsNullOrEmpty())
        {
            if (FileSystem.Path.IsPathRooted(workingDirectory))
            {
                workingDirectory = PathHelper.GetRelativePath(filePath, workingDirectory);
            }
            newTaskObject.Add(new JProperty("workingDirectory", PathHelper.EnsureForwardSlash(workingDirectory)));
        }
        
        if (!folderPath.IsNullOrEmpty())
        {
            newTaskObject.Add(new JProperty("folder", folderPath));
        }
        
        jTasks.Add(name, newTaskObject);

        await SaveJsonObjectAsync(filePath, jRoot);
    }
}
