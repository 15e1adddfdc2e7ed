/*
 * Reads a solution JSON file into a SolutionInfo, filling one section at a time from top-level
 * keys such as modules, folders, runProfiles, k8sProfiles, helm, commands, options and metadata. A
 * missing id is generated and written back to the file before the model is built. Relative paths
 * in the file are normalized and resolved against the directory of the solution file. Malformed
 * module, Kubernetes, chart and command entries throw an exception tagged
 * IncorrectSolutionFileFormat, but a run profile that fails to load is logged and skipped.
 * Kubernetes profiles and secrets come from injected loaders, with secrets looked up by the
 * solution id.
 */
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.Kubernetes.Helm;
using Volo.Abp.Studio.Kubernetes.Profiles;
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.RunProfiles;
using Volo.Abp.Studio.Secrets;
using Volo.Abp.Studio.Solutions.Commands;
using IFileSystem = System.IO.Abstractions.IFileSystem;

namespace Volo.Abp.Studio.Solutions;

/// <summary>
/// Uses JSON reading, JSON saving and the FileSystem path helpers from JsonFileManagerBase.
/// </summary>
public class SolutionInfoLoader : JsonFileManagerBase, ITransientDependency
{
    private readonly KubernetesProfileInfoLoader _kubernetesProfileInfoLoader;
    private readonly ISecretsInfoLoader _secretsInfoLoader;
    private readonly IMetadataInfoLoader _metadataInfoLoader;
    private readonly ILogger<SolutionInfoLoader> _logger;

    public SolutionInfoLoader(
        KubernetesProfileInfoLoader kubernetesProfileInfoLoader,
        ISecretsInfoLoader secretsInfoLoader,
        IMetadataInfoLoader metadataInfoLoader,
        ILogger<SolutionInfoLoader> logger)
    {
        _kubernetesProfileInfoLoader = kubernetesProfileInfoLoader;
        _secretsInfoLoader = secretsInfoLoader;
        _metadataInfoLoader = metadataInfoLoader;
        _logger = logger;
    }

    /// <summary>
    /// A section that is absent or has the wrong JSON type is skipped, so it keeps the empty
    /// default from the SolutionInfo constructor.
    /// </summary>
    public async Task<SolutionInfo> LoadAsync(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        var rootJObject = await GetJsonObjectAsync(path);

        // Runs before anything else is built, so the id used later for secrets is the same one
        // that was saved to disk, even on a first load.
        var id = await GetOrCreateIdAsync(path, rootJObject);

        SolutionVersionInfo solutionVersionInfo = null;
        // The version block is optional; when it is absent, VersionInfo stays null rather than
        // being an empty object.
        if (rootJObject["versions"] is JObject versionObject) {
            solutionVersionInfo = new SolutionVersionInfo(
                versionObject["AbpFramework"]?.ToString(),
                versionObject["AbpCommercial"]?.ToString(),
                versionObject["AbpStudio"]?.ToString(),
                versionObject["LeptonX"]?.ToString(),
                versionObject["TargetDotnetFramework"]?.ToString()
            );
        }

        var creationInfo = rootJObject["creatingStudioConfiguration"] == null ? null : CreateCreationInfo((JObject) rootJObject["creatingStudioConfiguration"]);

        var solutionInfo = new SolutionInfo(
            id,
            path,
            rootJObject["template"]?.ToString(),
            solutionVersionInfo,
            creationInfo);

        if (rootJObject["modules"] is JObject modulesObject) {
            foreach (var moduleObject in modulesObject.Properties()) {
                // Module paths are resolved against the solution's directory, not the current
                // working directory.
                solutionInfo.Modules.Add(moduleObject.Name,
                    CreateModuleInfo(moduleObject, FileSystem.Path.GetDirectoryName(solutionInfo.Path)));
            }
        }

        if (rootJObject["folders"] is JObject folderObject) {
            CreateFolderInfoRecursively(folderObject, solutionInfo.Folders);
        }

        solutionInfo.DefaultRunProfile = rootJObject["defaultRunProfile"]?.ToString();
        if (rootJObject["runProfiles"] is JObject runProfiles) {
            foreach (var runProfileObject in runProfiles.Properties()) {
                // Each profile gets its own try block. A bad entry or an unreadable profile file
                // is logged and dropped, and the remaining profiles still load; this includes the
                // format exceptions thrown by CreateRunProfileInfoAsync.
                try {
                    solutionInfo.RunProfiles.Add(runProfileObject.Name, await CreateRunProfileInfoAsync(runProfileObject, FileSystem.Path.GetDirectoryName(solutionInfo.Path)));
                }
                catch (Exception ex) {
                    _logger.LogError(ex, $"Error while loading run profile '{runProfileObject.Name}'");
                }
            }
        }

        if (rootJObject["k8sProfiles"] is JObject k8sProfiles) {
            foreach (var k8sProfileToken in k8sProfiles.Properties()) {
                // Unlike run profiles, a malformed Kubernetes entry aborts the whole load.
                if (k8sProfileToken.Value is not JObject k8sProfileObject) {
                    throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                        .WithData("ExtraInfo", "A run profile in the k8sProfiles should be an object.");
                }

                var pathValue = k8sProfileObject.Property("path")?.Value.ToString();
                if (pathValue == null) {
                    throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                        .WithData("ExtraInfo", "path property should be declared for objects in the k8sProfiles.");
                }

                pathValue = PathHelper.Normalize(pathValue);

                // GetFullPath with a base keeps absolute paths and resolves relative ones. For a
                // solution at /src/App.abpsln, the path etc/k8s/dev.json becomes
                // /src/etc/k8s/dev.json.
                solutionInfo.KubernetesProfiles.Add(await CreateK8sProfileInfoAsync(
                    k8sProfileToken.Name,
                    FileSystem.Path.GetFullPath(pathValue, FileSystem.Path.GetDirectoryName(solutionInfo.Path))
                ));
            }
        }

        if (rootJObject["helm"] is JObject helmObject) {
            if (helmObject["charts"] is JObject chartsObject) {
                foreach (var chartsProperty in chartsObject.Properties()) {
                    // Each chart is read recursively, so nested sub-charts end up inside their
                    // parent's Charts list.
                    solutionInfo.HelmInfo.Charts.Add(ReadChartObject(chartsProperty));
                }
            }
        }

        if (rootJObject["commands"] is JObject commandsObject) {
            foreach (var commandObject in commandsObject.Properties()) {
                solutionInfo.Commands.Add(ReadCommandObject(commandObject));
            }
        }

        if (rootJObject["options"] is JObject optionsObject) {
            TryReadHttpRequestOptions(solutionInfo, optionsObject);
        }

        if (rootJObject["metadata"] is JObject metadataObject) {
            TryReadMetadata(solutionInfo, metadataObject);
        }
        
        // Secrets come from a separate loader keyed by id, not from the solution JSON.
        solutionInfo.Secrets = await _secretsInfoLoader.LoadSecretsAsync(solutionInfo.Id);

        return solutionInfo;
    }

    private void TryReadMetadata(SolutionInfo solutionInfo, JObject metadataObj)
    {
        foreach (var property in metadataObj.Properties()) {
            // Values are stored as strings; a nested object or array is stored as its JSON text.
            solutionInfo.Metadata.Add(property.Name, property.Value.ToString());
        }
    }

    /// <summary>
    /// An id that is missing, empty or whitespace is replaced by a new GUID. The file is read
    /// again, and only the id is added to that fresh copy before saving, so the object LoadAsync is
    /// reading is left unchanged.
    /// </summary>
    private async Task<string> GetOrCreateIdAsync(string path, JObject rootJObject)
    {
        var id = rootJObject["id"]?.ToString();
        if (string.IsNullOrWhiteSpace(id))
        {
            id = Guid.NewGuid().ToString();
            
            rootJObject = await GetJsonObjectAsync(path);
            rootJObject["id"] = id;
            await SaveJsonObjectAsync(path, rootJObject);
        }

        return id;
    }

    private void TryReadHttpRequestOptions(SolutionInfo solutionInfo, JObject options)
    {
        if (options["httpRequests"] is not JObject httpRequestOptions) {
            return;
        }

        if (httpRequestOptions["ignoredUrls"] is JArray ignoredUrls) {
            // Each entry becomes a compiled, case-insensitive regex added to the existing set. An
            // entry that is not a valid pattern makes the Regex constructor throw, which ends the
            // load.
            solutionInfo.Options.HttpRequests.IgnoredUrls.UnionWith(ignoredUrls
                .Select(x => new Regex(x.Value<string>(), RegexOptions.IgnoreCase | RegexOptions.Compiled))
            );
        }
    }

    /// <summary>
    /// Builds one command keyed by its property name. displayName and terminalCommand are required;
    /// every other field is optional.
    /// </summary>
    private SolutionCommandInfo ReadCommandObject(JProperty commandProperty)
    {
        var displayName = commandProperty.Value["displayName"]?.ToString();
        if (displayName == null) {
            throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                .WithData("ExtraInfo", "`displayName` property should be declared for commands.");
        }

        var terminalCommand = commandProperty.Value["terminalCommand"]?.ToString();
        if (terminalCommand == null) {
            throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                .WithData("ExtraInfo", "`terminalCommand` property should be declared for commands.");
        }

        var workingDirectory = commandProperty.Value["workingDirectory"]?.ToString();

        var commandInfo = new SolutionCommandInfo(
            commandProperty.Name,
            displayName,
            terminalCommand
        ) {
            WorkingDirectory = workingDirectory == null ? null : PathHelper.Normalize(workingDirectory),
            RequireConfirmation = string.Equals(commandProperty.Value["requireConfirmation"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase),
            Condition = commandProperty.Value["condition"]?.ToString()
        };
        if (commandInfo.RequireConfirmation)
        {
            // The custom confirmation text is read only when confirmation is required; otherwise
            // ConfirmationText is left as set by SolutionCommandInfo.
            commandInfo.ConfirmationText = commandProperty.Value["confirmationText"]?.ToString() ?? "Are you sure?";
        }

        if (commandProperty.Value["triggerTargets"] is JArray triggerTargets)
        {
            foreach (var target in triggerTargets)
            {
                commandInfo.TriggerTargets.Add(GetTriggerTargetType(target.ToString()));
            }
        }

        if (commandProperty.Value["executionTargets"] is JArray executionTargets)
        {
            foreach (var target in executionTargets)
            {
                // Execution targets use the same name mapping as trigger targets, so an unknown
                // name here also aborts the load.
                commandInfo.ExecutionTargets.Add(GetTriggerTargetType(target.ToString()));
            }
        }

        return commandInfo;
    }

    private CustomCommandTriggerTargetType GetTriggerTargetType(string target)
    {
        // Only these four upper-case names are accepted; matching is case-sensitive, so
        // kubernetes_service throws.
        return target switch
        {
            "KUBERNETES_SERVICE" => CustomCommandTriggerTargetType.KubernetesService,
            "HELM_CHARTS_ROOT" => CustomCommandTriggerTargetType.HelmChartsRoot,
            "HELM_MAIN_CHART" => CustomCommandTriggerTargetType.HelmMainChart,
            "HELM_SUB_CHART" => CustomCommandTriggerTargetType.HelmSubChart,
            _ => throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                .WithData("ExtraInfo", $"`{target}` is not a valid target for a command.")
        };
    }

    /// <summary>
    /// Reads one chart and recurses into its charts object. Unlike module paths, the path is kept
    /// exactly as written, without normalizing or resolving it.
    /// </summary>
    private HelmChartsInfo ReadChartObject(JProperty chartProperty)
    {
        var pathValue = chartProperty.Value["path"]?.ToString();
        if (pathValue == null) {
            throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                .WithData("ExtraInfo", "path property should be declared for objects in the helm charts.");
        }

        var helmChartsInfo = new HelmChartsInfo(chartProperty.Name, pathValue);

        if (chartProperty.Value["charts"] is JObject chartsObject) {
            foreach (var chartsProperty in chartsObject.Properties()) {
                helmChartsInfo.Charts.Add(ReadChartObject(chartsProperty));
            }
        }

        if (chartProperty.Value["metadata"] is JObject metadataObject) {
            foreach (var metadataProperty in metadataObject.Properties()) {
                helmChartsInfo.Metadata.Add(metadataProperty.Name, metadataProperty.Value.ToString());
            }
        }

        if (chartProperty.Value["services"] is JArray servicesObject) {
            foreach (var service in servicesObject) {
                // Duplicate service names in the array are collapsed to one entry.
                helmChartsInfo.Services.AddIfNotContains(service.ToString());
            }
        }

        return helmChartsInfo;
    }

    /// <summary>
    /// Walks nested items objects depth-first. Each child folder is attached to its parent before
    /// recursing, so deeper levels land inside it.
    /// </summary>
    private void CreateFolderInfoRecursively(JObject root, SolutionFolderInfo folder)
    {
        if (!root.ContainsKey("items")) {
            return;
        }

        if (root["items"] is not JObject items) {
            return;
        }

        foreach (var property in items.Properties()) {
            var subFolder = new SolutionFolderInfo();
            folder.Items.Add(property.Name, subFolder);

            CreateFolderInfoRecursively(property.Value as JObject, subFolder);
        }
    }

    [NotNull]
    private SolutionModuleInfo CreateModuleInfo(JProperty moduleObject, string basePath)
    {
        if (moduleObject.Value is not JObject moduleObj) {
            throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                .WithData("ExtraInfo", $"Module '{moduleObject.Name}' should be set to an object.");
        }

        var path = moduleObj.Property("path")?.Value.ToString();
        if (path == null) {
            throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                .WithData("ExtraInfo", $"Module '{moduleObject.Name}' should have a 'path' value.");
        }
        
        path = PathHelper.Normalize(path);

        // The folder link is optional; when it is absent, the module is created with a null
        // folder.
        var solutionFolder = moduleObj.Property("folder");

        return new SolutionModuleInfo(
            FileSystem.Path.GetFullPath(path, basePath),
            solutionFolder?.Value?.ToString()
        );
    }

    /// <summary>
    /// Every field is copied as raw text with no parsing, so a JSON boolean becomes True or False,
    /// and a missing key becomes null.
    /// </summary>
    private SolutionCreationInfo CreateCreationInfo(JObject infoObject)
    {
        var info = new SolutionCreationInfo();

        info.Template = infoObject["template"]?.ToString();
        info.CreatedAbpStudioVersion = infoObject["createdAbpStudioVersion"]?.ToString();
        info.Tiered = infoObject["tiered"]?.ToString();
        info.UiFramework = infoObject["uiFramework"]?.ToString();
        info.DatabaseProvider = infoObject["databaseProvider"]?.ToString();
        info.DatabaseManagementSystem = infoObject["databaseManagementSystem"]?.ToString();
        info.SeparateTenantSchema = infoObject["separateTenantSchema"]?.ToString();
        info.Theme = infoObject["theme"]?.ToString();
        info.ThemeStyle = infoObject["themeStyle"]?.ToString();
        info.ThemeMenuPlacement = infoObject["themeMenuPlacement"]?.ToString();
        info.MobileFramework = infoObject["mobileFramework"]?.ToString();
        info.ProgressiveWebApp = infoObject["progressiveWebApp"]?.ToString();
        info.PublicWebsite = infoObject["publicWebsite"]?.ToString();
        info.SocialLogin = infoObject["socialLogin"]?.ToString();
        info.IncludeTests = infoObject["includeTests"]?.ToString();
        info.MultiTenancy = infoObject["multiTenancy"]?.ToString();
        info.DynamicLocalization = infoObject["dynamicLocalization"]?.ToString();
        info.KubernetesConfiguration = infoObject["kubernetesConfiguration"]?.ToString();
        info.GrafanaDashboard = infoObject["grafanaDashboard"]?.ToString();
        info.RunInstallLibs = infoObject["runInstallLibs"]?.ToString();
        info.RunBundling = infoObject["runBundling"]?.ToString();
        info.UseLocalReferences = infoObject["useLocalReferences"]?.ToString();
        info.DistributedEventBus = infoObject["distributedEventBus"]?.ToString();
        info.CreateInitialMigration = infoObject["createInitialMigration"]?.ToString();
        info.RunDbMigrator = infoObject["runDbMigrator"]?.ToString();
        info.RunProgressiveWebAppSupport = infoObject["runProgressiveWebAppSupport"]?.ToString();
        info.CreateCommand = infoObject["createCommand"]?.ToString();
        info.DefaultLanguage = infoObject["defaultLanguage"]?.ToString();
        info.Aspire = infoObject["aspire"]?.ToString();

        // optionalModules is a space-separated string: a  b gives [a, b]. A blank value leaves
        // OptionalModules unset rather than set to an empty list.
        if (infoObject["optionalModules"] != null) {
            var optionalModules = infoObject["optionalModules"]?.ToString()
                .Split(" ", StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            if (optionalModules!.Count > 0) {
                info.OptionalModules = optionalModules;
            }
        }

        // selectedLanguages may be a JSON array or a space-separated string. In both forms, an
        // empty result leaves the property unset.
        if (infoObject["selectedLanguages"] != null) {
            if (infoObject["selectedLanguages"] is JArray jArray) {
                var selectedLanguages = jArray
                    .Select(item => item.ToString())
                    .ToList();

                if (selectedLanguages!.Count > 0) {
                    info.SelectedLanguages = selectedLanguages;
                }
            }
            else {
                var selectedLanguages = infoObject["selectedLanguages"]?.ToString()
                    .Split(" ", StringSplitOptions.RemoveEmptyEntries)
                    .ToList();

                if (selectedLanguages!.Count > 0) {
                    info.SelectedLanguages = selectedLanguages;
                }
            }
        }

        return info;
    }

    [NotNull]
    private async Task<SolutionRunProfileInfo> CreateRunProfileInfoAsync(
        JProperty runProfileToken,
        string basePath)
    {
        if (runProfileToken.Value is not JObject runProfileObject) {
            throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                .WithData("ExtraInfo", "A run profile in the runProfiles should be an object.");
        }

        var pathValue = runProfileObject.Property("path")?.Value.ToString();
        if (pathValue == null) {
            throw new AbpStudioException("AbpStudio:IncorrectSolutionFileFormat")
                .WithData("ExtraInfo", "path property should be declared for objects in the runProfiles.");
        }
        
        pathValue = PathHelper.Normalize(pathValue);

        // The stored path is the resolved absolute path, and it is also used to open the profile
        // file just below.
        var runProfileInfo = new SolutionRunProfileInfo(FileSystem.Path.GetFullPath(pathValue, basePath));

        // This reads the separate run-profile file itself, not the solution JSON; only its
        // metadata object is copied.
        var runProfileJsonObject = await GetJsonObjectAsync(runProfileInfo.Path);
        if (runProfileJsonObject["metadata"] is { } metadata) {
            foreach (var property in ((JObject) metadata).Properties()) {
                runProfileInfo.Metadata.Add(property.Name, property.Value.ToString());
            }
        }

        return runProfileInfo;
    }

    private async Task<KubernetesProfileInfo> CreateK8sProfileInfoAsync(
        string k8sProfilename,
        string k8sProfilePath)
    {
        // Parsing of the profile file is done entirely by KubernetesProfileInfoLoader; this loader
        // only supplies the name and the resolved path.
        return await _kubernetesProfileInfoLoader.LoadAsync(k8sProfilename, k8sProfilePath);
    }
}
