/*
 * Parses a run profile JSON file into a RunProfileInfo. LoadAsync creates the profile from the
 * path, reads the root object through the base class, then fills applications, containers, tools,
 * folders and tasks in that order, each from its own top-level key. An absent section is skipped,
 * while a present one whose value is not an object throws AbpStudioException naming the profile
 * path. Most raw properties of each entry are also copied as strings into the entry's indexer, so
 * keys without a dedicated field are kept. Dotnet-project applications with an existing path are
 * checked for MAUI target frameworks through the csproj manager.
 */
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Running;

namespace Volo.Abp.Studio.RunProfiles;

public class RunProfileInfoLoader : JsonFileManagerBase, ITransientDependency
{
    /// <summary>
    /// Used only to read target frameworks when deciding whether an application is a MAUI project.
    /// </summary>
    private readonly ICsprojFileManager _csprojFileManager;

    public RunProfileInfoLoader(
        ICsprojFileManager csprojFileManager)
    {
        _csprojFileManager = csprojFileManager;
    }

    /// <summary>
    /// The profile path is kept on the result; relative application paths are later resolved
    /// against its directory.
    /// </summary>
    public async Task<RunProfileInfo> LoadAsync(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        var profile = new RunProfileInfo(path);
        var rootJObject = await GetJsonObjectAsync(path);

        return await LoadProfileAsync(profile, rootJObject);
    }

    private async Task<RunProfileInfo> LoadProfileAsync(RunProfileInfo profile, JObject rootJObject)
    {
        // Sections are independent, but any exception in one aborts the whole load, so a caller
        // never gets a partly filled profile.
        await LoadApplicationsAsync(profile, rootJObject);
        await LoadContainersAsync(profile, rootJObject);
        await LoadToolsAsync(profile, rootJObject);
        await LoadFoldersAsync(profile, rootJObject);
        await LoadTasksAsync(profile, rootJObject);

        return profile;
    }

    private async Task LoadApplicationsAsync(RunProfileInfo profile, JObject rootJObject)
    {
        if (rootJObject.Property("applications") == null)
        {
            return;
        }

        // A present key with a non-object value, including JSON null, reaches this throw; only an
        // absent key is treated as empty.
        if (rootJObject["applications"] is not JObject applications)
        {
            throw new AbpStudioException(
                message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                         $"It should contain an object named 'applications'."
            );
        }

        // Each property name becomes the application name and its key in profile.Applications.
        foreach (var application in applications.Properties())
        {
            // Application
            if (application.Value is not JObject applicationValue)
            {
                throw new AbpStudioException(
                    message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                             $"Application: {application.Name}. It should contain an object."
                );
            }

            // Application type
            var applicationType = applicationValue.Property("type")?.Value.ToString();
            // Only an absent 'type' key gives null here and throws.
            if (applicationType == null)
            {
                throw new AbpStudioException(message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                                            $"Application section should contain a 'type' value: {application}");
            }

            var launchUrl = applicationValue.Property("launchUrl")?.Value.ToString();
            var baseUrl = launchUrl ?? applicationValue.Property("baseUrl")?.Value.ToString();
            var healthCheckEndpoint = applicationValue.Property("healthCheckEndpoint")?.Value.ToString();
            var healthUiEndpoint = applicationValue.Property("healthUiEndpoint")?.Value.ToString();
            var kubernetesService = applicationValue.Property("kubernetesService")?.Value.ToString();
            // An absent runnable flag means the application can be run.
            var runnable = applicationValue.Property("runnable")?.Value.ToObject<bool>() ?? true;
            var environmentVariables = GetEnvironmentVariablesPropertyAsDictionary(applicationValue);
            var folder = applicationValue.Property("folder")?.Value.ToString();
            // Missing execution values fall back to order 0 and batch start state Start.
            var executionInfo = new RunnableApplicationExecutionInfo
            {
                Order = applicationValue.GetOrCreateProperty("execution")["order"]?.ToObject<int>() ?? 0,
                DefaultBatchStartState = applicationValue.GetOrCreateProperty("execution")["defaultBatchStartState"]?.ToObject<RunnableApplicationBatchStartState>() ?? RunnableApplicationBatchStartState.Start
            };

            // Application
            var applicationInfo = new RunnableApplicationInfo(
                profile,
                application.Name,
                applicationType,
                baseUrl,
                healthCheckEndpoint,
                healthUiEndpoint,
                kubernetesService,
                folder,
                environmentVariables,
                executionInfo,
                runnable
            );

            // The path is stored normalized. The MAUI check runs only for "dotnet-project"
            // applications that have a path.
            var path = applicationValue.Property("path")?.Value.ToString();
            if (path != null)
            {
                // The normalized path is stored in the indexer, which SetIsMauiProjectAsync reads
                // back, so this write must come first.
                applicationInfo["path"] = PathHelper.Normalize(path);
                if (applicationType == DotnetProjectApplicationRunner.Type)
                {
                    await SetIsMauiProjectAsync(applicationInfo, profile);
                }
            }

            // Keys already handled above are skipped; "path" in particular would otherwise
            // overwrite the normalized value with the raw one. Other keys such as "folder" or
            // "healthCheckEndpoint" are copied as strings in addition to their constructor
            // arguments.
            foreach (var applicationProperty in applicationValue.Properties())
            {
                if (applicationProperty.Name != "type" &&
                    applicationProperty.Name != "path" &&
                    applicationProperty.Name != "baseUrl" &&
                    applicationProperty.Name != "launchUrl" &&
                    applicationProperty.Name != "execution" &&
                    applicationProperty.Name != "environmentVariables" &&
                    applicationProperty.Name != "runnable")
                {
                    applicationInfo[applicationProperty.Name] = applicationProperty.Value.ToString();
                }
            }

            // Assigning by name rather than Add means a repeated name replaces the earlier entry
            // instead of throwing.
            profile.Applications[application.Name] = applicationInfo;
        }
    }

    private async Task LoadContainersAsync(RunProfileInfo profile, JObject rootJObject)
    {
        if (rootJObject.Property("containers") == null)
        {
            return;
        }

        // As with applications, a JSON null or array value here throws.
        if (rootJObject["containers"] is not JObject containers)
        {
            throw new AbpStudioException(
                message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                         $"It should contain an object named 'containers'."
            );
        }

        // serviceName sits beside 'files' and stays null when absent.
        profile.Containers.ServiceName = containers.Property("serviceName")?.Value.ToString();

        // Container entries live in the 'files' object, keyed by container file path.
        foreach (var container in containers.GetOrCreateProperty("files").Properties())
        {
            if (container.Value is not JObject containerValue)
            {
                throw new AbpStudioException(
                    message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                             $"Container: {container.Name}. It should contain an object."
                );
            }

            // The JSON key is normalized before use as the container path.
            var path = PathHelper.Normalize(container.Name);
            var containerInfo = new RunnableContainerInfo(profile, path);
            foreach (var containerProperty in containerValue.Properties())
            {
                // Every property is copied as a string, with no keys excluded.
                containerInfo[containerProperty.Name] = containerProperty.Value.ToString();
            }

            // Entries are keyed by containerInfo.Name, not the JSON key, and a Name already
            // present throws rather than overwriting.
            if (profile.Containers.ContainsKey(containerInfo.Name))
            {
                throw new AbpStudioException(
                    message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                             $"Container: {container.Name}. There are more than one container with same name."
                );
            }

            profile.Containers[containerInfo.Name] = containerInfo;
        }
    }

    private async Task LoadToolsAsync(RunProfileInfo profile, JObject rootJObject)
    {
        if (rootJObject.Property("tools") == null)
        {
            return;
        }

        if (rootJObject["tools"] is not JObject tools)
        {
            throw new AbpStudioException(
                message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                         $"It should contain an object named 'tools'."
            );
        }

        foreach (var tool in tools.Properties())
        {
            // A tool must be an object carrying a 'url' key; other keys are optional.
            if (tool.Value is not JObject toolValue || toolValue["url"] == null)
            {
                throw new AbpStudioException(
                    message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                             $"Tool: {tool.Name}. It should contain an object with an URL field."
                );
            }

            var name = tool.Name;
            var url = toolValue["url"]!.ToString();
            var relatedContainer = toolValue["relatedContainer"]?.ToString();
            var relatedKubernetesService = toolValue["relatedKubernetesService"]?.ToString();
            // An absent port gives null; otherwise Convert.ToInt32 turns 8080 or "8080" into 8080.
            int? relatedKubernetesServicePort = toolValue["relatedKubernetesServicePort"] == null ? null : Convert.ToInt32(toolValue["relatedKubernetesServicePort"]);
            var toolInfo = new RunnableToolInfo(profile, name, url, relatedContainer, relatedKubernetesService, relatedKubernetesServicePort);

            // All keys, including url and the related ones, are also copied as strings.
            foreach (var toolProperty in toolValue.Properties())
            {
                toolInfo[toolProperty.Name] = toolProperty.Value.ToString();
            }

            // A tool Name seen twice throws instead of replacing the first.
            if (profile.Tools.ContainsKey(toolInfo.Name))
            {
                throw new AbpStudioException(
                    message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                             $"Container: {tool.Name}. There are more than one container with same name."
                );
            }

            profile.Tools[toolInfo.Name] = toolInfo;
        }
    }

    private async Task LoadFoldersAsync(RunProfileInfo profile, JObject rootJObject)
    {
        // Unlike the other sections, a missing or non-object 'folders' value is ignored without
        // throwing; the object itself acts as the root node whose 'items' are read.
        if (rootJObject["folders"] is JObject folders)
        {
            CreateFolderInfoRecursively(profile.Folders, folders);
        }
    }

    private async Task LoadTasksAsync(RunProfileInfo profile, JObject rootJObject)
    {
        if (rootJObject.Property("tasks") == null)
        {
            return;
        }

        if (rootJObject["tasks"] is not JObject tasks)
        {
            throw new AbpStudioException(
                message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                         $"It should contain an object named 'tasks'."
            );
        }

        foreach (var task in tasks.Properties())
        {
            if (task.Value is not JObject taskValue)
            {
                throw new AbpStudioException(
                    message: $"Run profile JSON file is not well formatted. Profile: {profile.Path}. " +
                             $"Task: {task.Name}. It should contain an object."
                );
            }

            // runOnSolutionOpen stays null when the key is absent; the key is excluded from the
            // indexer copy below because the constructor carries it.
            var runOnSolutionOpen = taskValue.Property("runOnSolutionOpen")?.Value.To<bool>();
            var taskInfo = new RunnableTaskInfo(profile, task.Name, runOnSolutionOpen);

            foreach (var taskProperty in taskValue.Properties())
            {
                if (taskProperty.Name != "runOnSolutionOpen")
                {
                    taskInfo[taskProperty.Name] = taskProperty.Value.ToString();
                }
            }

            profile.Tasks[task.Name] = taskInfo;
        }
    }

    /// <summary>
    /// Walks nested 'items' objects depth first:
    /// {"items":{"a":{"execution":{"order":2},"items":{"b":{}}}}} gives folder "a" with Order 2
    /// containing "b" with Order 0. A node without an 'items' object ends the recursion.
    /// </summary>
    private void CreateFolderInfoRecursively(RunProfileFolderInfo folders, JObject root)
    {
        if (root.ContainsKey("items") == false)
        {
            return;
        }

        if (root["items"] is not JObject items)
        {
            return;
        }

        foreach (var folder in items.Properties())
        {
            // Only Order is read for folders; a missing execution block or order gives 0.
            var childFolder = new RunProfileFolderInfo
            {
                ExecutionInfo = new RunnableApplicationExecutionInfo
                {
                    Order = ((folder.Value as JObject)?["execution"])?["order"]?.ToObject<int>() ?? 0
                }
            };

            // The child is attached before recursing, so it is already in the tree while its own
            // children are added.
            folders.Items.Add(folder.Name, childFolder);
            CreateFolderInfoRecursively(
                childFolder,
                folder.Value as JObject
            );
        }
    }

    private Dictionary<string, string> GetEnvironmentVariablesPropertyAsDictionary(JObject applicationValue)
    {
        // An absent key yields an empty dictionary; otherwise each variable's value is
        // stringified, e.g. {"ASPNETCORE_ENVIRONMENT":"Development"} becomes one entry.
        var environmentVariables = (JObject?)applicationValue.Property("environmentVariables")?.Value;
        if (environmentVariables == null)
        {
            return new Dictionary<string, string>();
        }

        return environmentVariables.Properties()
            .ToDictionary(p => p.Name, p => p.Value.ToString());
    }

    /// <summary>
    /// Resolves the stored path against the profile file's directory: a profile at
    /// "/s/p/Default.abprun.json" with path "../App/App.csproj" gives "/s/App/App.csproj"; an
    /// absolute path is returned unchanged by GetFullPath.
    /// </summary>
    private async Task SetIsMauiProjectAsync(RunnableApplicationInfo runnableApplicationInfo, RunProfileInfo profile)
    {
        var path = runnableApplicationInfo["path"];

        var directoryName = FileSystem.Path.GetDirectoryName(profile.Path);
        if (directoryName != null)
        {
            path = FileSystem.Path.GetFullPath(path, directoryName);
        }

        // If the project file is not found, IsMauiProject is left untouched rather than set to
        // false.
        if(!FileSystem.Path.Exists(path))
        {
            return;
        }

        var targetFrameworks = await _csprojFileManager.GetTargetFrameworksAsync(path);
        // Substring matches: "net8.0-android" or "net8.0-ios" flags a MAUI project, while plain
        // "net8.0" alone does not.
        runnableApplicationInfo.IsMauiProject = targetFrameworks.Any(
            x => x.Contains("-android") || x.Contains("-maccatalyst") || x.Contains("-ios"));
    }
}
