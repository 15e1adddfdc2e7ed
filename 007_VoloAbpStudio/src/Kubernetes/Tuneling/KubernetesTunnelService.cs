using k8s;
using k8s.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;
using Volo.Abp;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.IO;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Helpers.Executables;
using Volo.Abp.Studio.Helpers.Zipping;
using Volo.Abp.Studio.Kubernetes.Client;
using Volo.Abp.Studio.Kubernetes.Profiles;
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.NetworkInformation;
using Volo.Abp.Studio.Packages.Modifying;
using Volo.Abp.Studio.Secrets;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.TextTemplating;
using Volo.Abp.VirtualFileSystem;
using Volo.Abp.Studio.Kubernetes.Tuneling.Stock;

namespace Volo.Abp.Studio.Kubernetes.Tuneling;

/// <summary>
/// Registered as transient, so each resolution gets a new instance; connection and interception
/// state lives in the two stock objects and on the profile, not in fields of this class.
/// </summary>
public class KubernetesTunnelService : IKubernetesTunnelService, ITransientDependency
{
    /// <summary>
    /// Error codes that RetryAsync's policy does not handle: an AbpStudioException with one of
    /// these codes ends the attempts at its first throw and goes straight to rollback instead of
    /// being retried.
    /// </summary>
    private static readonly List<string> ExceptionCodesToIgnore = new()
    {
        "AbpStudio:WireGuardPasswordIncorrect",
        "AbpStudio:PortInUse"
    };

    /// <summary>
    /// Kubernetes DNS-label form: lowercase letters, digits and '-', starting and ending with a
    /// letter or digit; a single character such as 'a' matches because the group is optional.
    /// CheckKubernetesName adds the 63-character limit.
    /// </summary>
    private static readonly Regex KubernetesNameRegex = new("^[a-z0-9]([-a-z0-9]*[a-z0-9])?$", RegexOptions.Compiled);

    public ICmdHelper CmdHelper { get; }
    public WireGuardService WireGuardService { get; }
    public HostsFileManager HostsFileManager { get; }
    public IExecutableRunner ExecutableRunner { get; }
    public ITemplateRenderer TemplateRenderer { get; }
    public ILaunchSettingsFileManager LaunchSettingsFileManager { get; }
    public IVirtualFileProvider VirtualFileProvider { get; }
    public KubernetesInterceptionStock KubernetesInterceptionStock { get; }
    public KubernetesConnectionStock KubernetesConnectionStock { get; }
    public IZipFileHelper ZipFileHelper { get; }
    public IKubernetesClient KubernetesClient { get; }
    public IMetadataInfoLoader MetadataInfoLoader { get; }
    public SolutionInfoLoader SolutionInfoLoader { get; }
    public NetworkManager NetworkManager { get; }
    public ILogger<KubernetesTunnelService> Logger { get; set; }
    private readonly ISecretsInfoLoader _secretsInfoLoader;
    private readonly ISecretsFileManager _secretsFileManager;
    private readonly ITaskStatusUpdater _taskStatusUpdater;
    private readonly IFileSystem _fileSystem;

    public KubernetesTunnelService(
        ICmdHelper cmdHelper,
        WireGuardService wireGuardService,
        HostsFileManager hostsFileManager,
        IExecutableRunner executableRunner,
        ITemplateRenderer templateRenderer,
        ILaunchSettingsFileManager launchSettingsFileManager,
        IVirtualFileProvider virtualFileProvider,
        KubernetesInterceptionStock kubernetesInterceptionStock,
        KubernetesConnectionStock kubernetesConnectionStock,
        ISecretsInfoLoader secretsInfoLoader,
        ISecretsFileManager secretsFileManager,
        IZipFileHelper zipFileHelper,
        ITaskStatusUpdater taskStatusUpdater,
        IFileSystem fileSystem,
        IKubernetesClient kubernetesClient,
        IMetadataInfoLoader metadataInfoLoader,
        SolutionInfoLoader solutionInfoLoader,
        NetworkManager networkManager)
    {
        _secretsInfoLoader = secretsInfoLoader;
        _secretsFileManager = secretsFileManager;
        _taskStatusUpdater = taskStatusUpdater;
        CmdHelper = cmdHelper;
        WireGuardService = wireGuardService;
        HostsFileManager = hostsFileManager;
        ExecutableRunner = executableRunner;
        TemplateRenderer = templateRenderer;
        LaunchSettingsFileManager = launchSettingsFileManager;
        VirtualFileProvider = virtualFileProvider;
        KubernetesInterceptionStock = kubernetesInterceptionStock;
        KubernetesConnectionStock = kubernetesConnectionStock;
        ZipFileHelper = zipFileHelper;
        _fileSystem = fileSystem;
        KubernetesClient = kubernetesClient;
        MetadataInfoLoader = metadataInfoLoader;
        SolutionInfoLoader = solutionInfoLoader;
        NetworkManager = networkManager;
    }

    /// <summary>
    /// Public entry point for a full connection. On any failure it undoes the namespace suffix that
    /// TrySetUserNamespaceAsync may have applied, so the caller's profile again holds the namespace
    /// it passed in, then logs and rethrows the original exception.
    /// </summary>
    public async Task ConnectAsync(
        KubernetesProfileInfo profile,
        Guid taskId,
        string solutionPath,
        CancellationToken cancellationToken)
    {
        try
        {
            await ConnectInternalAsync(profile, taskId, solutionPath, cancellationToken);
        }
        catch (Exception e)
        {
            // BaseNamespace is non-empty only when a suffix was appended; e.g. Namespace
            // 'shop-team1' with BaseNamespace 'shop' goes back to 'shop', and BaseNamespace is
            // cleared.
            if (!profile.BaseNamespace.IsNullOrWhiteSpace())
            {
                profile.Namespace = profile.BaseNamespace;
                profile.BaseNamespace = string.Empty;
            }

            Logger.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Each step below is retried on its own. Undo actions are pushed just before the step they
    /// undo, so a step that fails partway is undone too. Steps with no pushed action (proxy file
    /// rendering, chart install, service type changes, proxy deployment) are left as they are when
    /// a later step fails.
    /// </summary>
    private async Task ConnectInternalAsync(
        KubernetesProfileInfo profile,
        Guid taskId,
        string solutionPath,
        CancellationToken cancellationToken)
    {
        // Shared undo stack handed to every RetryAsync call in this method; the wait methods get
        // no stack, so their failure runs no undo.
        var rollbackActions = new Stack<Func<Task>>();
        var solution = await SolutionInfoLoader.LoadAsync(solutionPath);
        // Disposed when the method returns, whether it succeeds or throws.
        using var kubernetesClient = await KubernetesClient.CreateAsync(profile.Context);
        // Must run before CheckKubernetesName so that the suffixed namespace is the one validated
        // and used by every later step.
        await TrySetUserNamespaceAsync(solution, profile);
        CheckKubernetesName(profile.Namespace, nameof(profile.Namespace));
        // Decides two things: whether a saved password is mandatory and whether the chart install
        // is skipped.
        var isWgEasyHelmChartAlreadyInstalled = await IsWgEasyHelmChartAlreadyInstalled(kubernetesClient, profile);
        var wireGuardPassword = await GetWireGuardPasswordOrNullAsync(solution.Id, profile, isWgEasyHelmChartAlreadyInstalled);
        if (wireGuardPassword is null)
        {
            // The hex characters of a new GUID with its dashes removed. It is saved before the
            // chart is installed so that the server and later connections share the same value.
            wireGuardPassword = Guid.NewGuid().ToString().Replace("-", "");
            await SaveNewWireGuardPasswordSecretAsync(profile, solution.Id, wireGuardPassword);
        }
        // Runs outside RetryAsync, so a missing ingress class throws straight to ConnectAsync with
        // no retry and nothing to roll back yet.
        await CheckIngressClass(kubernetesClient);
        await _taskStatusUpdater.UpdateAsync(taskId, "Creating ABP Studio proxy files.");
        await RetryAsync(
            actionToRetried: async () =>
            {
                await CreateAbpStudioProxyFilesAsync(profile.Context, profile.Namespace);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to create ABP Studio proxy files. Exception: {exception.Message} Retrying... ({retryCount})");

                await _taskStatusUpdater.UpdateAsync(taskId,
                    $"Creating ABP Studio proxy files. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        // Skipping the install keeps the running server and its password; its ports are read back
        // from the services later, not taken from this run.
        if (!isWgEasyHelmChartAlreadyInstalled)
        {
            Logger.LogInformation("Installing WG-Easy helm chart on the cluster...");
            await _taskStatusUpdater.UpdateAsync(taskId, "Installing WG-Easy helm chart on the cluster...");
            await RetryAsync(
                actionToRetried: async () =>
                {
                    await InstallWgEasyHelmChartAsync(profile, wireGuardPassword!);
                },
                onRetry: async (exception, _, retryCount, _) =>
                {
                    Logger.LogWarning(
                        $"Failed to installing wireguard easy helm chart. Exception: {exception.Message} Retrying... ({retryCount})");
                    await _taskStatusUpdater.UpdateAsync(taskId,
                        $"Installing WG-Easy helm chart on the cluster. Retrying... ({retryCount})");
                },
                rollbackActions,
                cancellationToken);
        }
        // The type changes below read the service by name and fail if it is absent, so this waits
        // until kubectl lists abp-wg-easy.
        await WaitUntilWgServiceIsReady(profile);
        Logger.LogInformation("Making the WG-EASY service types LoadBalancer instead of ClusterIP...");
        await _taskStatusUpdater.UpdateAsync(taskId, "Making the WG-EASY service types LoadBalancer...");
        await RetryAsync(
            actionToRetried: async () =>
            {
                await ChangeServiceTypeAsync(kubernetesClient, profile.Namespace, "abp-wg-easy", "LoadBalancer");
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to change type to load balancer for 'abp-wg-easy' service. Exception: {exception.Message} Retrying... ({retryCount})");
                await _taskStatusUpdater.UpdateAsync(taskId,
                    $"Making the WG-EASY service types LoadBalancer. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        await _taskStatusUpdater.UpdateAsync(taskId, "Making the ABP-WG-EASY-Vpn service type LoadBalancer...");
        await RetryAsync(
            actionToRetried: async () =>
            {
                await ChangeServiceTypeAsync(kubernetesClient, profile.Namespace, "abp-wg-easy-vpn", "LoadBalancer");
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to change type to load balancer for 'abp-wg-easy-vpn' service. Exception: {exception.Message} Retrying... ({retryCount})");
                await _taskStatusUpdater.UpdateAsync(taskId,
                    $"Making the ABP-WG-EASY-Vpn service type LoadBalancer. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        // Both type changes must be visible before polling for external addresses, which
        // Kubernetes only assigns to LoadBalancer services.
        await WaitUntilWgServiceTypeIsChanged(profile);
        // wgPort comes from the cluster's service spec, so it is correct even when the chart was
        // installed on an earlier connection with other ports.
        var (wgPort, wgVpnPort) =
            await WaitUntilWgServiceExternalIpReady(kubernetesClient, profile);
        Logger.LogInformation("Adding WireGuard service ips to the hosts file...");
        await _taskStatusUpdater.UpdateAsync(taskId, "Adding WireGuard service ips to the hosts file...");
        // Pushed before the hosts step so that a partial write is also removed; 'wireguard' is the
        // group name AddWgServiceIpsToHosts writes under.
        rollbackActions.Push(async () =>
        {
            await HostsFileManager.RemoveRecordsFromHostsFileAsync("wireguard");
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                await AddWgServiceIpsToHosts(
                    kubernetesClient,
                    profile.Namespace);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to add WireGuard service ips to hosts. Exception: {exception.Message} Retrying... ({retryCount})");
                await _taskStatusUpdater.UpdateAsync(taskId, $"Adding WireGuard service ips to the hosts file. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        Logger.LogInformation("Creating WireGuard Client...");
        await _taskStatusUpdater.UpdateAsync(taskId, "Creating WireGuard Client...");
        // Closing the tunnel is pushed first, so a client created partway is closed if creation or
        // any later step fails.
        rollbackActions.Push(async () =>
        {
            await WireGuardService.CloseExistingTunnel("AbpStudioWgC");
        });

        await RetryAsync(
            actionToRetried: async () =>
            {
                // Uses the same password the chart was installed with and the port read back from
                // the abp-wg-easy service.
                await WireGuardService.CreateWireGuardClient(
                    "AbpStudioWgC",
                    wireGuardPassword,
                    wgPort);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to create 'AbpStudioWgC' wireguard client. Exception: {exception.Message} Retrying... ({retryCount})");
                await _taskStatusUpdater.UpdateAsync(taskId, $"Creating WireGuard Client. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        Logger.LogInformation($"Deploying ABP Studio client proxy...");
        await _taskStatusUpdater.UpdateAsync(taskId, $"Deploying ABP Studio client proxy...");
        // Runs install.ps1 rendered by CreateAbpStudioProxyFilesAsync; no undo is pushed for it.
        await RetryAsync(
            actionToRetried: async () =>
            {
                await DeployStudioClientProxy(profile.Namespace);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to deploy client proxy. Exception: {exception.Message} Retrying... ({retryCount})");
                await _taskStatusUpdater.UpdateAsync(taskId, $"Deploying ABP Studio client proxy. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        Logger.LogInformation($"Adding service ips to the hosts file...");
        await _taskStatusUpdater.UpdateAsync(taskId, $"Adding service ips to the hosts file...");
        // Removes both groups AddServiceIpsToHosts writes: the namespace name for ClusterIP
        // records and the namespace plus '-127' for ingress-backed ones.
        rollbackActions.Push(async () =>
        {
            await HostsFileManager.RemoveRecordsFromHostsFileAsync(profile.Namespace);
            await HostsFileManager.RemoveRecordsFromHostsFileAsync(profile.Namespace + "-127");
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                await AddServiceIpsToHosts(
                    kubernetesClient,
                    profile.Namespace);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {                
                Logger.LogWarning(
                    $"Failed to add service ips to hosts. Exception: {exception.Message} Retrying... ({retryCount})");
                await _taskStatusUpdater.UpdateAsync(taskId, $"Adding service ips to the hosts file. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        // A fixed 2.5-second blocking pause; the cancellation token does not interrupt it.
        Thread.Sleep(2500);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Starting client proxy frpc...");
        // The undo stops and removes the container named from the namespace, the same name
        // StartClientProxyFrpcAsync gives it.
        rollbackActions.Push(async () =>
        {
            await StopClientProxyFrpcAsync(profile.Namespace);
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                await StartClientProxyFrpcAsync(profile.Namespace);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to start client proxy frpc. Exception: {exception.Message} Retrying... ({retryCount})");
                await _taskStatusUpdater.UpdateAsync(taskId, $"Starting client proxy frpc. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        // Reached only when every step succeeded, because each failed RetryAsync throws;
        // DisconnectAsync removes this entry.
        KubernetesConnectionStock.AddProfile(profile);
    }

    /// <summary>
    /// Adds the new password to the profile's stored secrets and writes them back. The next connect
    /// then finds it through GetWireGuardPasswordOrNullAsync, when the chart already exists and a
    /// password is mandatory.
    /// </summary>
    private async Task SaveNewWireGuardPasswordSecretAsync(
        KubernetesProfileInfo profile,
        string solutionId,
        string wireGuardPassword)
    {
        var secret = await _secretsInfoLoader.LoadKubernetesProfileSecretsAsync(solutionId, profile.Name);
        secret.Add(AbpStudioConsts.WireGuardPasswordSecretKey, wireGuardPassword);
        await _secretsFileManager.SaveKubernetesProfileSecretsAsync(solutionId, profile.Name, secret);
    }

    /// <summary>
    /// Tears down without retries or rollback, so any exception stops the remaining steps. No step
    /// here runs a helm uninstall or the proxy's uninstall.ps1.
    /// </summary>
    public async Task DisconnectAsync(
        KubernetesProfileInfo profile,
        Guid taskId,
        CancellationToken cancellationToken = default)
    {
        // Iterates a snapshot, since each RemoveServiceInterceptionAsync call also calls
        // RemoveInterception on the same stock.
        var interceptions = KubernetesInterceptionStock.Intercepts.ToList();
        foreach (var interception in interceptions)
        {
            await RemoveServiceInterceptionAsync(
                interception.ServiceContext,
                interception.ServiceNamespace,
                interception.ServiceName,
                interception.ApplicationPath,
                taskId,
                cancellationToken);
        }

        KubernetesInterceptionStock.Intercepts.Clear();
        Logger.LogInformation("Disconnect FRPC for ABP Client Proxy");
        await _taskStatusUpdater.UpdateAsync(taskId, "Disconnecting FRPC for ABP Client Proxy...");
        // The container and hosts group names depend on profile.Namespace still holding the
        // suffixed value used at connect time, which is why the namespace is restored only at the
        // very end.
        await StopClientProxyFrpcAsync(profile.Namespace);
        Logger.LogInformation("Disconnect from VPN");
        await _taskStatusUpdater.UpdateAsync(taskId, "Disconnecting from VPN...");
        await WireGuardService.CloseExistingTunnel("AbpStudioWgC");
        Logger.LogInformation("Removing service ips from the hosts file...");
        await _taskStatusUpdater.UpdateAsync(taskId, "Removing service ips from the hosts file...");
        await HostsFileManager.RemoveRecordsFromHostsFileAsync(profile.Namespace);
        await HostsFileManager.RemoveRecordsFromHostsFileAsync(profile.Namespace + "-127");
        await HostsFileManager.RemoveRecordsFromHostsFileAsync("wireguard");
        KubernetesConnectionStock.RemoveProfile(profile);
        if (!profile.BaseNamespace.IsNullOrWhiteSpace())
        {
            profile.Namespace = profile.BaseNamespace;
            profile.BaseNamespace = string.Empty;
        }
    }

    /// <summary>
    /// Letters joined with 'frp' by GetFrpFileName: 'c' gives frpc file names and 's' gives frps
    /// file names.
    /// </summary>
    private static class FrpType
    {
        public const string Client = "c";
        public const string Server = "s";
    }

    /// <summary>
    /// Service type values as written in a Kubernetes service spec.
    /// </summary>
    private static class V1ServiceType
    {
        public const string LoadBalancer = "LoadBalancer";
        public const string ClusterIp = "ClusterIP";
        public const string NodePort = "NodePort";
    }
    
    /// <summary>
    /// Picks free local TCP and UDP ports, extracts the embedded WG-Easy chart into a fresh temp
    /// folder and runs helm from there, passing the password and ports as value overrides.
    /// </summary>
    private async Task InstallWgEasyHelmChartAsync(
        KubernetesProfileInfo profile,
        string wireGuardPassword)
    {
        // These run again on every retry, so a retried install can use different ports;
        // WaitUntilWgServiceExternalIpReady reads the final ones back from the cluster.
        var wgPort = NetworkManager.GetAvailablePort(ProtocolType.Tcp);
        var wgVpnPort = NetworkManager.GetAvailablePort(ProtocolType.Udp);
        await NetworkManager.TryExcludeFromReservedPortAsync(wgPort, ProtocolType.Tcp);
        await NetworkManager.TryExcludeFromReservedPortAsync(wgVpnPort, ProtocolType.Udp);
        // Deleted first so that files from an earlier extraction never mix with the current ones.
        var directory = _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(), "WgEasy");
        if (_fileSystem.Directory.Exists(directory))
        {
            _fileSystem.Directory.Delete(directory, true);
        }

        var files = await VirtualFileProviderHelper.GetAllAsync(VirtualFileProvider, "/Volo/Abp/Studio/TextTemplates/Kubernetes/WgEasy");
        await FileSystemHelper.SaveAsync(_fileSystem, directory, files);
        // The image digest is chosen by the host operating system.
        var wgEasyVersion =
            OperatingSystem.IsWindows()
                ? "7@sha256:79288cac4782dd9c37c2fc20d26eb663d2df9fa1d3a09b278d5c76411310ec0c"
                : "7@sha256:a756cfded755bca8391fa90e8f5945e74f7e50e4370840647c5b578d694b32cd";
        // 'upgrade --install' installs or updates the release abp-wg-easy, and --create-namespace
        // creates the namespace when needed, so a retry after partial success does not fail on
        // existing objects. WG_HOST is the name AddWgServiceIpsToHosts later maps in the hosts
        // file. Empty output and a non-zero exit code both count as failure.
        if (CmdHelper.RunCmdAndGetOutput(
                $$"""
                helm upgrade --install abp-wg-easy ./ -n {{profile.Namespace}} -f values.yaml --create-namespace --set image.repository="docker.io/weejewel/wg-easy" --set image.tag="{{wgEasyVersion}}" --set workload.main.podSpec.containers.main.env.WG_MTU=1420 --set workload.main.podSpec.containers.main.env.WG_HOST=abp-wg-easy-vpn --set workload.main.podSpec.containers.main.env.PASSWORD={{wireGuardPassword}} --set service.vpn.ports.vpn.port={{wgVpnPort}} --set service.main.ports.main.port={{wgPort}}
                """
                , out var exitCode,
                directory).IsNullOrEmpty() || exitCode != 0)
        {
            // This code is not in ExceptionCodesToIgnore, so RetryAsync retries the install.
            throw new AbpStudioException("AbpStudio:HelmInstallFailed").WithData("Name", "wg-easy");
        }
    }

    /// <summary>
    /// Matches by substring, so 'abp-wg-easy-vpn' on its own also counts as installed; a null list
    /// or null item set yields false.
    /// </summary>
    private async Task<bool> IsWgEasyHelmChartAlreadyInstalled(
        IKubernetes kubernetesClient,
        KubernetesProfileInfo profile)
    {
        var services = await kubernetesClient.CoreV1.ListNamespacedServiceAsync(profile.Namespace);
        return services?.Items?.Any(x => x.Metadata.Name.Contains("abp-wg-easy")) ?? false;
    }

    /// <summary>
    /// Polls kubectl's table output until it shows LoadBalancer for abp-wg-easy and throws on each
    /// miss so that RetryAsync tries again. Only the main service is checked, not abp-wg-easy-vpn.
    /// </summary>
    private async Task WaitUntilWgServiceTypeIsChanged(
        KubernetesProfileInfo profile)
    {
        await RetryAsync(
            async () =>
            {
                var result =
                    CmdHelper.RunCmdAndGetOutput($"kubectl get service abp-wg-easy -n {profile.Namespace}");
                if (result.IsNullOrWhiteSpace()
                    || result.Contains("NotFound", StringComparison.InvariantCulture)
                    || !result.Contains("LoadBalancer", StringComparison.InvariantCulture))
                {
                    throw new AbpStudioException("AbpStudio:ServiceTypeNotChanged")
                        .WithData("ServiceName", "WG-EASY")
                        .WithData("TargetServiceType", "Load Balancer");
                }

                await Task.CompletedTask;
            },
            (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Couldn't change The WG-EASY service type to Load Balancer!. Exception: {exception.Message} Retrying... ({retryCount})");
            });
    }

    /// <summary>
    /// Polls until both WG-Easy services report an ingress IP or hostname, then returns the first
    /// port of each spec; a port stays 0 if a spec lists none. The ports are set through captured
    /// locals on the successful attempt; if every attempt fails, RetryAsync throws and no tuple is
    /// returned.
    /// </summary>
    private async Task<(int wgPort, int wgVpnPort)> WaitUntilWgServiceExternalIpReady(
        IKubernetes client,
        KubernetesProfileInfo profile)
    {
        var wgPort = 0;
        var wgVpnPort = 0;
        await RetryAsync(
            async () =>
            {
                var services = await client.CoreV1.ListNamespacedServiceAsync(profile.Namespace);
                var wgService = services.Items.FirstOrDefault(x => x.Metadata.Name == "abp-wg-easy");
                // An address counts when the first ingress entry has an IP or, if the IP is null,
                // a hostname; e.g. a load balancer that gives only a hostname passes.
                if ((wgService?.Status?.LoadBalancer?.Ingress?.FirstOrDefault()?.Ip ??
                     wgService?.Status?.LoadBalancer?.Ingress?.FirstOrDefault()?.Hostname).IsNullOrEmpty())
                {
                    throw new AbpStudioException("AbpStudio:K8sServiceExternalInfoNotFound")
                        .WithData("ServiceName", "ABP-WG-EASY");
                }

                var wgVpnService = services.Items.FirstOrDefault(x => x.Metadata.Name == "abp-wg-easy-vpn");
                if ((wgVpnService?.Status?.LoadBalancer?.Ingress?.FirstOrDefault()?.Ip ??
                     wgVpnService?.Status?.LoadBalancer?.Ingress?.FirstOrDefault()?.Hostname).IsNullOrEmpty())
                {
                    throw new AbpStudioException("AbpStudio:K8sServiceExternalInfoNotFound")
                        .WithData("ServiceName", "ABP-WG-EASY-VPN");
                }

                wgPort = wgService!.Spec?.Ports?.FirstOrDefault()?.Port ?? 0;
                wgVpnPort = wgVpnService!.Spec?.Ports?.FirstOrDefault()?.Port ?? 0;
            },
            (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Couldn't get The WG-EASY services external-ip information!. Exception: {exception.Message} Retrying... ({retryCount})");
            });
        return (wgPort, wgVpnPort);
    }

    /// <summary>
    /// Uses kubectl through CmdHelper rather than the API client. Empty output or output containing
    /// 'NotFound' counts as absent and is retried, with about 55 seconds of waiting in all before
    /// RetryAsync gives up.
    /// </summary>
    private async Task WaitUntilWgServiceIsReady(
        KubernetesProfileInfo profile)
    {
        await RetryAsync(
            async () =>
            {
                var result = CmdHelper
                    .RunCmdAndGetOutput($"kubectl get service abp-wg-easy -n {profile.Namespace}");
                if (result.IsNullOrWhiteSpace() || result.Contains("NotFound", StringComparison.InvariantCulture))
                {
                    throw new AbpStudioException("AbpStudio:K8sServiceNotFoundInCluster")
                        .WithData("ServiceName", "WG-EASY");
                }

                await Task.CompletedTask;
            },
            (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"The WG-EASY service could not be loaded to cluster!. Exception: {exception.Message} Retrying... ({retryCount})");
            });
    }

    private async Task AddWgServiceIpsToHosts(
        IKubernetes client,
        string nameSpace)
    {
        var serviceList = (await client.CoreV1.ListNamespacedServiceAsync(nameSpace)).Items
            .Where(x => x.Metadata.Name.IsIn("abp-wg-easy", "abp-wg-easy-vpn")).ToList();
        var records = serviceList.Select(x => new HostsFileRecord(
                x.Status.LoadBalancer.Ingress.FirstOrDefault()!.Ip ?? "127.0.0.1",
                x.Metadata.Name))
            .ToList();
        await HostsFileManager.AddRecordsToHostsFileAsync(records, "wireguard");
    }

    /// <summary>
    /// Redirects one cluster service to a local application. It renders files, installs an
    /// interception release, maps its name in the hosts file and starts an frpc container. It then
    /// sets the service selector to app=&lt;interception name&gt;, deletes the old pods and saves
    /// the original pod's environment next to the application. Each step pushes its undo first, as
    /// ConnectInternalAsync does, and the interception is recorded only after every step has
    /// succeeded.
    /// </summary>
    public async Task InterceptServiceAsync(
        string serviceContext,
        string serviceNamespace,
        string serviceName,
        string applicationPath,
        List<KubernetesServicePortMappingInfo>? portMappings,
        Guid taskId,
        CancellationToken cancellationToken)
    {
        Check.NotNullOrEmpty(serviceContext, nameof(serviceContext));
        Check.NotNullOrEmpty(serviceNamespace, nameof(serviceNamespace));
        Check.NotNullOrEmpty(serviceName, nameof(serviceName));
        Check.NotNullOrEmpty(applicationPath, nameof(applicationPath));
        // Both names also become parts of container names and temp folder paths, so they are
        // checked against the DNS-label rule before anything is created.
        CheckKubernetesName(serviceNamespace, nameof(serviceNamespace));
        CheckKubernetesName(serviceName, nameof(serviceName));
        var rollbackActions = new Stack<Func<Task>>();
        var interceptionServiceName = GetInterceptionServiceName(serviceName);
        // One folder per service name under the temp path, e.g.
        // <temp>/<TemporaryInterceptionFolderName>/orders; RemoveServiceInterceptionAsync rebuilds
        // the same path to find uninstall.ps1.
        var interceptionFolder =
            _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(),
                AbpStudioConsts.TemporaryInterceptionFolderName, serviceName);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Creating interception files...");
        await RetryAsync(
            actionToRetried: async () =>
            {
                await CreateInterceptionFilesAsync(
                    serviceContext,
                    serviceName,
                    serviceNamespace,
                    interceptionServiceName,
                    interceptionFolder,
                    _fileSystem.Path.GetDirectoryName(applicationPath)!);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to creating interception files. Exception: {exception.Message} Retrying... ({retryCount})");

                await _taskStatusUpdater.UpdateAsync(taskId,
                    $"Creating interception files. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        var kubernetesClient = await KubernetesClient.CreateAsync(serviceContext);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Installing interception service...");
        // Uninstall is pushed before install, so a partly applied install is also undone.
        rollbackActions.Push(async () =>
        {
            await RunPowershellScript(_fileSystem.Path.Combine(interceptionFolder, "uninstall.ps1"));
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                await RunPowershellScript(_fileSystem.Path.Combine(interceptionFolder, "install.ps1"));
            },
            onRetry: (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to installing interception service. Exception: {exception.Message} Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Adding interception service ip to host file...");
        rollbackActions.Push(async () =>
        {
            await HostsFileManager.RemoveRecordsFromHostsFileAsync(interceptionServiceName);
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                await AddInterceptionServiceIpToHostsFileAsync(
                    kubernetesClient,
                    serviceNamespace,
                    interceptionServiceName);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to adding interception service Ip to host file. Exception: {exception.Message} Retrying... ({retryCount})");

                await _taskStatusUpdater.UpdateAsync(taskId,
                    $"Adding interception service ip to host file. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Starting FRP Client...");
        // Named '<namespace>-<service>-frpc', the same name that the undo and
        // RemoveServiceInterceptionAsync compute.
        var frpcContainerName = CalculateInterceptionFrpcContainerName(serviceNamespace, serviceName);
        rollbackActions.Push(async () =>
        {
            await StopClientInterceptionFrpcAsync(frpcContainerName);
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                await StartClientInterceptionFrpcAsync(
                    interceptionFolder,
                    frpcContainerName);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to starting frpc. Exception: {exception.Message} Retrying... ({retryCount})");
                await _taskStatusUpdater.UpdateAsync(taskId, $"Starting FRP Client. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Changing service selector...");
        // The undo writes the selector app=<serviceName>, replacing the whole selector with that
        // single pair.
        rollbackActions.Push(async () =>
        {
            await ChangeServiceSelector(
                kubernetesClient,
                serviceNamespace,
                serviceName,
                serviceName);
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                // Passing true also deletes the pods labelled with the previous app value once the
                // selector has been replaced.
                await ChangeServiceSelector(
                    kubernetesClient,
                    serviceNamespace,
                    serviceName,
                    interceptionServiceName, true);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to changing service selector. Exception: {exception.Message} Retrying... ({retryCount})");

                await _taskStatusUpdater.UpdateAsync(taskId,
                    $"Changing service selector. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Fetching environment variables...");
        // The undo deletes .abpstudio/abpstudio.env in the application's folder, the file
        // FetchEnvironmentVariables writes.
        rollbackActions.Push(() =>
        {
            _fileSystem.File.Delete(_fileSystem.Path.Combine(_fileSystem.Path.GetDirectoryName(applicationPath)!,
                ".abpstudio","abpstudio.env"));
            return Task.CompletedTask;
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                await FetchEnvironmentVariables(kubernetesClient, serviceNamespace, serviceName,
                    _fileSystem.Path.GetDirectoryName(applicationPath)!);
            },
            onRetry: async (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to fetching environment variables. Exception: {exception.Message} Retrying... ({retryCount})");

                await _taskStatusUpdater.UpdateAsync(taskId,
                    $"Fetching environment variables. Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
        rollbackActions.Push(async () =>
        {
            KubernetesInterceptionStock.RemoveInterception(serviceNamespace, serviceName);
        });
        await RetryAsync(
            actionToRetried: async () =>
            {
                // Recorded last, so DisconnectAsync only sees interceptions whose every step
                // succeeded.
                KubernetesInterceptionStock.AddInterception(new KubernetesInterceptionInfo(
                    serviceContext,
                    serviceNamespace,
                    serviceName,
                    applicationPath
                ));
            },
            onRetry: (exception, _, retryCount, _) =>
            {
                Logger.LogWarning(
                    $"Failed to adding interception. Exception: {exception.Message} Retrying... ({retryCount})");
            },
            rollbackActions,
            cancellationToken);
    }

    /// <summary>
    /// Undoes InterceptServiceAsync in reverse order, running each step once and without retries,
    /// so the first exception leaves the later steps undone. It needs the same context, namespace,
    /// service name and application path to rebuild the names and the folder.
    /// </summary>
    public async Task RemoveServiceInterceptionAsync(
        string serviceContext,
        string serviceNamespace,
        string serviceName,
        string applicationPath,
        Guid taskId,
        CancellationToken cancellationToken = default)
    {
        var kubernetesClient = await KubernetesClient.CreateAsync(serviceContext);
        var interceptionServiceName = GetInterceptionServiceName(serviceName);
        var interceptionFolder =
            _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(),
                AbpStudioConsts.TemporaryInterceptionFolderName, serviceName);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Removing environment variables...");
        // A missing env file is not an error here; it is absent, for example, when the container
        // had no environment variables.
        FileHelper.DeleteIfExists(_fileSystem.Path.Combine(
            _fileSystem.Path.GetDirectoryName(applicationPath)!,
            ".abpstudio","abpstudio.env"
            ));
        await _taskStatusUpdater.UpdateAsync(taskId, $"Changing service selector...");
        // Resets the selector to app=<serviceName> without deleting any pods.
        await ChangeServiceSelector(
            kubernetesClient,
            serviceNamespace,
            serviceName,
            serviceName);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Stopping FRP Client...");
        await StopClientInterceptionFrpcAsync(CalculateInterceptionFrpcContainerName(serviceNamespace, serviceName));
        await _taskStatusUpdater.UpdateAsync(taskId, $"Removing interception service ip from host file...");
        await HostsFileManager.RemoveRecordsFromHostsFileAsync(interceptionServiceName);
        await _taskStatusUpdater.UpdateAsync(taskId, $"Uninstalling interception service...");
        await RunPowershellScript(_fileSystem.Path.Combine(interceptionFolder, "uninstall.ps1"));
        KubernetesInterceptionStock.RemoveInterception(serviceNamespace, serviceName);
    }

    /// <summary>
    /// Appends '-' and the postfix, which itself starts with '-'; e.g. 'orders' gives
    /// 'orders--abp-studio-intrcptn', 27 characters. TruncateFromBeginning keeps the last 50
    /// characters, so service names of up to 29 characters survive whole and longer ones lose their
    /// start.
    /// </summary>
    private static string GetInterceptionServiceName(string serviceName)
    {
        const string postfix = "-abp-studio-intrcptn";
        var interceptionServiceName = serviceName + "-" + postfix;
        interceptionServiceName = interceptionServiceName.TruncateFromBeginning(50);
        // Truncation can leave a digit or '-' first; the 'a' prefix then makes the result start
        // with a letter, which can make it 51 characters long.
        if (!char.IsLetter(interceptionServiceName[0]))
        {
            interceptionServiceName = "a" + interceptionServiceName;
        }

        return interceptionServiceName;
    }

    /// <summary>
    /// Validates both parts and returns '&lt;namespace&gt;-&lt;service&gt;-frpc', e.g.
    /// 'shop-orders-frpc'; the combined text is not length-checked itself.
    /// </summary>
    private string CalculateInterceptionFrpcContainerName(string serviceNamespace, string serviceName)
    {
        return $"{CheckKubernetesName(serviceNamespace, nameof(serviceNamespace))}-{CheckKubernetesName(serviceName, nameof(serviceName))}-frpc";
    }

    /// <summary>
    /// e.g. namespace 'shop-team1' gives 'shop-team1-frpc'.
    /// </summary>
    private string CalculateProxyFrpcContainerName(string nameSpace)
    {
        return $"{CheckKubernetesName(nameSpace, nameof(nameSpace))}-frpc";
    }

    /// <summary>
    /// Returns the name unchanged so callers can validate inline. A null or empty name, one over 63
    /// characters or one not matching KubernetesNameRegex throws a UserFriendlyException; e.g.
    /// 'orders-api' passes, while 'Orders' and 'orders-' fail.
    /// </summary>
    private static string CheckKubernetesName(string name, string parameterName)
    {
        if (name.IsNullOrEmpty() || name.Length > 63 || !KubernetesNameRegex.IsMatch(name))
        {
            throw new UserFriendlyException($"'{name}' is not a valid Kubernetes name for {parameterName}.");
        }

        return name;
    }

    /// <summary>
    /// Renders the interception scripts, a Helm chart folder and an frpc.ini into a freshly emptied
    /// folder. The dictionary carrying the kube context is passed as the renderer's global context
    /// only for the two scripts; the chart files and frpc.ini render without it.
    /// </summary>
    private async Task CreateInterceptionFilesAsync(
        string serviceContext,
        string serviceName,
        string serviceNamespace,
        string interceptionServiceName,
        string directory,
        string applicationDirectory)
    {
        var launchUrl = await LaunchSettingsFileManager.FindLaunchUrlAsync(applicationDirectory);
            
        var environmentVariablesFileContainerName = "abp-studio-interception-" + serviceName;
        var port = launchUrl?.Split(":").Last();
        // Deleted first so that files from an earlier interception of the same service never
        // remain.
        if (_fileSystem.Directory.Exists(directory))
        {
            _fileSystem.Directory.Delete(directory, true);
        }

        var model = new
        {
            ServiceContext = serviceContext,
            ServiceNamespace = serviceNamespace,
            ServiceName = serviceName,
            InterceptionServiceName = interceptionServiceName,
            Port = port,
            FileName = environmentVariablesFileContainerName
        };
        var layout =
            new Dictionary<string, object?>()
            {
                {
                    "layout", new
                    {
                        Context = serviceContext
                    }
                }
            };
        _fileSystem.Directory.CreateDirectory(directory);
        var filePath = _fileSystem.Path.Combine(directory, "install.ps1");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Intercept.Install.ps1", model, null,
                layout));
        filePath = _fileSystem.Path.Combine(directory, "uninstall.ps1");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Intercept.Unnstall.ps1", model, null,
                layout));
        // The chart folder is named abp-studio-interception-<serviceName>, and it is created
        // before the first write into it.
        filePath = _fileSystem.Path.Combine(directory, environmentVariablesFileContainerName, "Chart.yaml");
        _fileSystem.Directory.CreateDirectory(_fileSystem.Path.Combine(directory,
            environmentVariablesFileContainerName));
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Intercept.Charts.Chart.yaml", model, null, null));
        filePath = _fileSystem.Path.Combine(directory, environmentVariablesFileContainerName, "values.yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Intercept.Charts.Values.yaml", model, null, null));
        _fileSystem.Directory.CreateDirectory(_fileSystem.Path.Combine(directory, environmentVariablesFileContainerName,
            "templates"));
        filePath = _fileSystem.Path.Combine(directory, environmentVariablesFileContainerName, "templates",
            environmentVariablesFileContainerName + ".yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Intercept.Charts.Interception.yaml", model,
                null, null));
        filePath = _fileSystem.Path.Combine(directory, environmentVariablesFileContainerName, "templates",
            environmentVariablesFileContainerName + "-service.yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Intercept.Charts.InterceptionService.yaml", model,
                null, null));
        filePath = _fileSystem.Path.Combine(directory, environmentVariablesFileContainerName, "templates",
            environmentVariablesFileContainerName + "-frps-ini.yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Intercept.Charts.InterceptionFrpsIni.yaml", model, null,
                null));
        
        // StartClientInterceptionFrpcAsync mounts frpc.ini into the container from this path.
        var frpcDirectory = _fileSystem.Path.Combine(directory, "frpc");
        _fileSystem.Directory.CreateDirectory(frpcDirectory);
        filePath = _fileSystem.Path.Combine(frpcDirectory, "frpc.ini");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Intercept.Charts.Frpc.frpc.ini.yaml", model, null,
                null));
    }

    /// <summary>
    /// Same structure as the interception files, but per namespace and with an abp-studio-proxy
    /// chart. DeployStudioClientProxy and StartClientProxyFrpcAsync later read install.ps1 and
    /// frpc/frpc.ini from this folder, so this must run before them.
    /// </summary>
    private async Task CreateAbpStudioProxyFilesAsync(string context, string serviceNamespace)
    {
        var directory = GetAbpStudioProxyFilesTempFolder(serviceNamespace);
        if (_fileSystem.Directory.Exists(directory))
        {
            _fileSystem.Directory.Delete(directory, true);
        }

        var model = new
        {
            ServiceNamespace = serviceNamespace
        };
        var layout =
            new Dictionary<string, object?>()
            {
                {
                    "layout", new
                    {
                        Context = context
                    }
                }
            };
        _fileSystem.Directory.CreateDirectory(directory);
        var filePath = _fileSystem.Path.Combine(directory, "install.ps1");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Proxy.Install.ps1", model, null,
                layout));
        filePath = _fileSystem.Path.Combine(directory, "uninstall.ps1");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Proxy.Unnstall.ps1", model, null,
                layout));
        _fileSystem.Directory.CreateDirectory(_fileSystem.Path.Combine(directory, "abp-studio-proxy"));
        filePath = _fileSystem.Path.Combine(directory, "abp-studio-proxy", "Chart.yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Proxy.Charts.Chart.yaml", model, null));
        filePath = _fileSystem.Path.Combine(directory, "abp-studio-proxy", "values.yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Proxy.Charts.Values.yaml", model, null));
        _fileSystem.Directory.CreateDirectory(_fileSystem.Path.Combine(directory, "abp-studio-proxy", "templates"));
        filePath = _fileSystem.Path.Combine(directory, "abp-studio-proxy", "templates", "abp-studio-proxy.yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Proxy.Charts.Proxy.yaml", model, null));
        filePath = _fileSystem.Path.Combine(directory, "abp-studio-proxy", "templates",
            "abp-studio-proxy-service.yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Proxy.Charts.ProxyService.yaml", model,
                null));
        filePath = _fileSystem.Path.Combine(directory, "abp-studio-proxy", "templates",
            "abp-studio-proxy-configmap-ini.yaml");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Proxy.Charts.ProxyConfigmapIni.yaml",
                model, null));
        var frpcDirectory = _fileSystem.Path.Combine(directory, "frpc");
        _fileSystem.Directory.CreateDirectory(frpcDirectory);
        filePath = _fileSystem.Path.Combine(frpcDirectory, "frpc.ini");
        await _fileSystem.File.WriteAllTextAsync(filePath,
            await TemplateRenderer.RenderAsync("Kubernetes.Proxy.Charts.Frpc.frpc.ini.yaml", model, null,
                null));
    }

    /// <summary>
    /// &lt;temp&gt;/&lt;TemporaryProxyFolderName&gt;/&lt;namespace&gt;; every proxy step builds its
    /// paths from here.
    /// </summary>
    private string GetAbpStudioProxyFilesTempFolder(string serviceNamespace)
    {
        return _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(),
            AbpStudioConsts.TemporaryProxyFolderName, serviceNamespace);
    }

    /// <summary>
    /// Runs the script with pwsh in the script's own folder and waits for it to exit. A non-zero
    /// exit and any failure to start, such as pwsh not being found, both end as the same
    /// UserFriendlyException, because the throw inside the try is caught and replaced.
    /// </summary>
    private async Task RunPowershellScript(string file)
    {
        try
        {
            var processStartInfo = new ProcessStartInfo()
            {
                FileName = "pwsh",
                Arguments = $"-File \"{file}\"",
                WorkingDirectory = _fileSystem.Path.GetDirectoryName(file)!
            };

            using var process = Process.Start(processStartInfo);
            await process!.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                throw new UserFriendlyException("Could not run powershell script: " + file);
            }
        }
        catch (Exception)
        {
            throw new UserFriendlyException("Could not run powershell script: " + file);
        }
    }

    /// <summary>
    /// Read, compare, replace: a type that already matches returns without a write, so repeating
    /// the call changes nothing.
    /// </summary>
    private async Task ChangeServiceTypeAsync(
        IKubernetes client,
        string serviceNamespace,
        string serviceName,
        string type)
    {
        var service = await client.CoreV1.ReadNamespacedServiceAsync(serviceName, serviceNamespace);
        if (service.Spec.Type == type)
        {
            return;
        }

        service.Spec.Type = type;
        await client.CoreV1.ReplaceNamespacedServiceAsync(service, serviceName, serviceNamespace);
    }

    /// <summary>
    /// Takes the first pod whose name starts with the service name and is not an interception pod.
    /// The prefix test also matches pods of other services whose names begin the same way, e.g.
    /// 'orders-history-…' for 'orders'.
    /// </summary>
    private async Task FetchEnvironmentVariables(
        IKubernetes client,
        string serviceNamespace,
        string serviceName,
        string projectFolderPath)
    {
        var pod = (await client.CoreV1.ListNamespacedPodAsync(serviceNamespace)).Items.FirstOrDefault(x =>
            x.Metadata.Name.StartsWith(serviceName) && !x.Metadata.Name.Contains("-abp-studio-intrcptn"));
        if (pod is null)
        {
            throw new UserFriendlyException("Could not find " + serviceName + " pod!");
        }

        // The container must be named exactly like the service.
        var container = pod.Spec.Containers.FirstOrDefault(x => x.Name == serviceName);
        if (container is null)
        {
            throw new UserFriendlyException("Could not find container!");
        }

        // Takes only literal values: entries defined through valueFrom have a null Value and are
        // written as 'KEY='. Duplicate names make ToDictionary throw, and RetryAsync retries. A
        // container without env returns below and writes no file.
        var environmentVariables = container.Env?.ToDictionary(e => e.Name, e => e.Value);
        if (environmentVariables is null)
        {
            return;
        }

        var envFileDirectory = _fileSystem.Path.Combine(projectFolderPath, ".abpstudio");
        DirectoryHelper.CreateIfNotExists(envFileDirectory);
        // One 'KEY=VALUE' per line, joined with the platform's newline.
        await _fileSystem.File.WriteAllTextAsync(_fileSystem.Path.Combine(envFileDirectory,"abpstudio.env"),
            string.Join(Environment.NewLine, environmentVariables.Select(x => x.Key + "=" + x.Value)));
    }

    /// <summary>
    /// Replaces the whole selector with the single pair app=&lt;targetApp&gt;. The old selector is
    /// kept so that, when requested, pods carrying its 'app' label are deleted after the switch.
    /// </summary>
    private async Task ChangeServiceSelector(
        IKubernetes client,
        string serviceNamespace,
        string serviceName,
        string targetApp,
        bool removeExistingPods = false)
    {
        var service = await client.CoreV1.ReadNamespacedServiceAsync(serviceName, serviceNamespace);
        // Captured before the replacement below overwrites Spec.Selector.
        var serviceSelector = service.Spec.Selector;
        if (service is null)
        {
            throw new AbpStudioException("AbpStudio:K8sServiceNotFoundInNamespace")
                .WithData("ServiceName", serviceName)
                .WithData("ServiceNamespace", serviceNamespace);
        }

        service.Spec.Selector = new Dictionary<string, string>()
        {
            { "app", targetApp }
        };
        await client.CoreV1.ReplaceNamespacedServiceAsync(service, serviceName, serviceNamespace);
        // Only the old 'app' value is used; a selector without an 'app' key deletes nothing.
        if (removeExistingPods && serviceSelector.TryGetValue("app", out var previousAppLabel))
        {
            var pods = await client.CoreV1.ListNamespacedPodAsync(serviceNamespace,
                labelSelector: "app=" + previousAppLabel);
            foreach (var item in pods.Items)
            {
                await client.CoreV1.DeleteNamespacedPodAsync(item.Metadata.Name, item.Metadata.NamespaceProperty);
            }
        }
    }

    private async Task AddServiceIpsToHosts(
        IKubernetes client,
        string nameSpace)
    {
        // The WG-Easy services are left out because AddWgServiceIpsToHosts already maps them under
        // 'wireguard'.
        var services = (await client.CoreV1.ListNamespacedServiceAsync(nameSpace)).Items.Where(x =>
            !x.Metadata.Name.StartsWith("abp-wg-easy")).ToList();
        var ingresses = (await client.NetworkingV1
            .ListNamespacedIngressAsync(nameSpace)).Items;

        // Having no ingresses is only a warning; every service then goes to the ClusterIP group.
        if (ingresses.Count == 0)
        {
            Logger.LogWarning("No ingress service found in namespace '" + nameSpace + "'");
        }

        var records = new List<HostsFileRecord>();
        var ingressRecords = new List<HostsFileRecord>();
        foreach (var service in services)
        {
            var ingress = ingresses.FirstOrDefault(x => x.Metadata.Name == service.Metadata.Name);
            if (ingress != null)
            {
                ingressRecords.Add(new HostsFileRecord(
                    ingress.Status.LoadBalancer.Ingress.FirstOrDefault()?.Ip ?? "127.0.0.1",
                    service.Metadata.Name
                ));
                continue;
            }

            records.Add(new HostsFileRecord(service.Spec.ClusterIP, service.Metadata.Name));
        }
        
        await HostsFileManager.AddRecordsToHostsFileAsync(ingressRecords, nameSpace+"-127");
        await HostsFileManager.AddRecordsToHostsFileAsync(records, nameSpace);
    }

    /// <summary>
    /// Looks up the interception service by exact name. If it is not listed yet, it polls until the
    /// service appears, reads it again and writes its ClusterIP under a group named after the
    /// service, which is what the undo and RemoveServiceInterceptionAsync remove.
    /// </summary>
    private async Task AddInterceptionServiceIpToHostsFileAsync(
        IKubernetes client,
        string nameSpace,
        string interceptionServiceName)
    {
        async Task<V1Service> GetInterceptionServiceAsync()
        {
            return (await client.CoreV1.ListNamespacedServiceAsync(nameSpace)).Items
                .FirstOrDefault(x => x.Metadata.Name == interceptionServiceName);
        }

        var interceptionService = await GetInterceptionServiceAsync();
        if (interceptionService is null)
        {
            // Passes no rollback stack, so if the service never appears the throw reaches
            // InterceptServiceAsync's RetryAsync, which retries this whole method: up to 11 outer
            // attempts of 11 inner polls each.
            await RetryAsync(
                actionToRetried: async () =>
                {
                    var interceptionService = await GetInterceptionServiceAsync();
                    if (interceptionService is null)
                    {
                        throw new AbpStudioException("AbpStudio:KubernetesCouldNotReachToInterceptionService");
                    }

                    await Task.CompletedTask;
                },
                onRetry: (exception, _, retryCount, _) =>
                {
                    Logger.LogWarning(
                        $"Couldn't change The WG-EASY service type to Load Balancer!. Exception: {exception.Message} Retrying... ({retryCount})");
                });
            interceptionService = await GetInterceptionServiceAsync();
        }

        await HostsFileManager.AddRecordsToHostsFileAsync(new List<HostsFileRecord>()
        {
            new(interceptionService.Spec.ClusterIP, interceptionServiceName)
        }, interceptionServiceName ?? "");
    }

    private async Task DeployStudioClientProxy(string serviceNamespace)
    {
        var proxyTempFilesFolder = GetAbpStudioProxyFilesTempFolder(serviceNamespace);
        var installFile = _fileSystem.Path.Combine(proxyTempFilesFolder, "install.ps1");
        await RunPowershellScript(installFile);
    }

    /// <summary>
    /// Starts a detached frpc container on the host network with --restart=always, mounting the
    /// rendered frpc.ini. The Docker daemon restarts it until StopClientProxyFrpcAsync removes it.
    /// The method contains no await and runs synchronously.
    /// </summary>
    private async Task StartClientProxyFrpcAsync(string nameSpace)
    {
        var proxyTempFilesFolder = GetAbpStudioProxyFilesTempFolder(nameSpace);
        var directory = _fileSystem.Path.Combine(proxyTempFilesFolder, "frpc");
        var filePath = _fileSystem.Path.Combine(directory, "frpc.ini");
        CmdHelper.RunCmd($"docker run" +
                         $" --restart=always" +
                         $" --network host -d -v" +
                         $" \"{filePath}:/etc/frp/frpc.ini\"" +
                         $" --name {CalculateProxyFrpcContainerName(nameSpace)} snowdreamtech/frpc:0.51.3");
    }

    /// <summary>
    /// Stops the container and then removes it; the command outputs are not inspected.
    /// </summary>
    private async Task StopClientProxyFrpcAsync(string nameSpace)
    {
        var frpcContainerName = CalculateProxyFrpcContainerName(nameSpace);
        CmdHelper.RunCmdAndGetOutput("docker stop " + frpcContainerName);
        CmdHelper.RunCmdAndGetOutput("docker container rm " + frpcContainerName);
    }

    /// <summary>
    /// Same container setup as the proxy frpc, but with the interception folder's frpc.ini and a
    /// per-service name.
    /// </summary>
    private async Task StartClientInterceptionFrpcAsync(
        string interceptionFolder,
        string frpcContainerName)
    {
        CmdHelper.RunCmd(
            $"docker run " +
            $"--restart=always " +
            $"--network host -d -v \"{_fileSystem.Path.Combine(interceptionFolder, "frpc", "frpc.ini")}:/etc/frp/frpc.ini\"" +
            $" --name {frpcContainerName} " +
            $"snowdreamtech/frpc:0.51.3");
    }

    private async Task StopClientInterceptionFrpcAsync(string frpcContainerName)
    {
        CmdHelper.RunCmdAndGetOutput("docker stop " + frpcContainerName);
        CmdHelper.RunCmdAndGetOutput("docker container rm " + frpcContainerName);
    }

    /// <summary>
    /// e.g. 'c' on an Arm Mac gives 'frpc_darwin_arm64' and on Windows 'frpc_windows_amd64.exe';
    /// Linux always gets the amd64 name, and any other system throws.
    /// </summary>
    private string GetFrpFileName(string frpType)
    {
        if (OperatingSystem.IsWindows())
        {
            return "frp" + frpType + "_windows_amd64.exe";
        }

        if (OperatingSystem.IsMacOS())
        {
            if (RuntimeInformation.ProcessArchitecture.IsIn(Architecture.Arm, Architecture.Arm64,
                    Architecture.Armv6))
            {
                return "frp" + frpType + "_darwin_arm64";
            }

            return "frp" + frpType + "_darwin_amd64";
        }

        if (OperatingSystem.IsLinux())
        {
            return "frp" + frpType + "_linux_amd64";
        }

        throw new AbpStudioException("AbpStudio:NotSupportedOperationSystem");
    }

    /// <summary>
    /// Makes up to 10 retries after the first attempt, waiting 1.3^n seconds before retry n: about
    /// 1.3 s, 1.7 s, 2.2 s and so on up to 13.8 s, some 55 seconds in all. Every exception is
    /// retried except an AbpStudioException whose code is in ExceptionCodesToIgnore; the policy
    /// does not handle those, so ExecuteAndCaptureAsync records one as the failure at once.
    /// </summary>
    private async Task RetryAsync(Func<Task> actionToRetried, Action<Exception, TimeSpan, int, Context> onRetry,
        Stack<Func<Task>>? rollbackActions = null, CancellationToken cancellationToken = default)
    {
        var result = await Policy.Handle<Exception>(exception => exception is not AbpStudioException studioException ||
                                                                 !ExceptionCodesToIgnore.Contains(studioException.Code))
            .WaitAndRetryAsync(10, retryAttempt => TimeSpan.FromSeconds(Math.Pow(1.3, retryAttempt)), onRetry)
            .ExecuteAndCaptureAsync(async () =>
            {
                // Once the token is cancelled, every remaining attempt returns at once as a
                // success; the check after execution turns that into rollback and an
                // OperationCanceledException.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                await actionToRetried?.Invoke()!;
            });
        if (result.Outcome == OutcomeType.Failure || cancellationToken.IsCancellationRequested)
        {
            rollbackActions ??= new Stack<Func<Task>>();
            // A Stack enumerates from the most recently pushed item, so undo runs in reverse order
            // of setup. Actions are not popped, and one that throws is logged and skipped so that
            // the rest still run.
            foreach (var rollbackAction in rollbackActions)
            {
                try
                {
                    await rollbackAction?.Invoke()!;
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Failed to execute rollback action. Exception: " + e.Message);
                    continue;
                }

                Logger.LogInformation((rollbackAction?.Method?.Name ?? "Rollback method") +
                                      " is called for rollback.");
            }

            // Cancellation takes precedence over any captured exception.
            cancellationToken.ThrowIfCancellationRequested();
            // A BusinessException or subtype is rethrown as it is; anything else is wrapped in a
            // UserFriendlyException with the last exception as its inner exception.
            if (result.FinalException is BusinessException)
            {
                throw result.FinalException;
            }

            throw new UserFriendlyException("Failed to execute action after retries!", innerException: result.FinalException);
        }
    }

    /// <summary>
    /// Requires a cluster ingress class named exactly 'nginx'; a null or empty list also throws.
    /// </summary>
    private async Task CheckIngressClass(IKubernetes client)
    {
        var ingressClassList = await client.NetworkingV1.ListIngressClassAsync();
        if (ingressClassList.Items == null ||
            ingressClassList.Items.Count == 0 ||
            !ingressClassList.Items.Any(x => x.Metadata.Name == "nginx"))
        {
            throw new AbpStudioException("AbpStudio:K8sIngressClassNotFound");
        }
    }

    /// <summary>
    /// Returns the stored password if there is one. When none is stored, it returns null only if
    /// the chart is not installed yet, so the caller can generate and save a new one. When the
    /// chart is already installed, the running server has a password this method cannot supply, so
    /// it throws WireGuardPasswordNotSet with the secret key.
    /// </summary>
    private async Task<string?> GetWireGuardPasswordOrNullAsync(
        string solutionId,
        KubernetesProfileInfo profile,
        bool isWgEasyHelmChartAlreadyInstalled)
    {
        var wireGuardPassword = await _secretsInfoLoader.GetSecretAsCalculatedAsync(
            SecretLevel.KubernetesProfile,
            AbpStudioConsts.WireGuardPasswordSecretKey,
            solutionId,
            profile.Name);
        if (wireGuardPassword is null)
        {
            if (isWgEasyHelmChartAlreadyInstalled)
            {
                throw new AbpStudioException("AbpStudio:WireGuardPasswordNotSet")
                    .WithData("Key", AbpStudioConsts.WireGuardPasswordSecretKey);
            }

            return null;
        }

        return wireGuardPassword;
    }

    /// <summary>
    /// Takes the suffix from profile metadata, then solution metadata, then global metadata, and
    /// the first non-null value wins; an empty value on an earlier level stops the search and
    /// leaves the namespace unchanged. E.g. Namespace 'shop' with suffix 'team1' gives Namespace
    /// 'shop-team1' and BaseNamespace 'shop'.
    /// </summary>
    private async Task TrySetUserNamespaceAsync(SolutionInfo solution, KubernetesProfileInfo profile)
    {
        var globalMetadata = await MetadataInfoLoader.LoadGlobalMetadataAsync();
        var nsSuffix = profile.Metadata.GetValueOrDefault("k8ssuffix")
                       ?? solution.Metadata.GetValueOrDefault("k8ssuffix")
                       ?? globalMetadata.GetValueOrDefault("k8ssuffix");
        if (!nsSuffix.IsNullOrWhiteSpace())
        {
            profile.BaseNamespace = profile.Namespace;
            profile.Namespace += "-" + nsSuffix;
        }
    }
}
