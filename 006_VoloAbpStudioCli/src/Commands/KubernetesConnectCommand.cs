/*
 * Opens a tunnel from this machine to a Kubernetes cluster and keeps it open until the user
 * presses Ctrl+C. ExecuteAsync checks access and resolves the .abpsln solution path. It then
 * builds a profile in one of three ways: from namespace and context options, from a profile name,
 * or from a profile file path. It can store a WireGuard password in that profile's secrets before
 * it connects. A Ctrl+C handler disconnects the same profile under the same task id and completes
 * the TaskCompletionSource that ExecuteAsync awaits, so the command ends only after the tunnel is
 * closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Localization;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Kubernetes.Profiles;
using Volo.Abp.Studio.Kubernetes.Tuneling;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Localization;
using Volo.Abp.Studio.Secrets;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.Telemetry.Attributes;
using Volo.Abp.Threading;

namespace Volo.Abp.Studio.Cli.Commands;

[SendsTelemetry]
public class KubernetesConnectCommand : StudioConsoleCommandBase
{
    private readonly IKubernetesTunnelService _kubernetesTunnelService;
    private readonly KubernetesProfileInfoLoader _kubernetesProfileInfoLoader;
    private readonly ISecretsFileManager _secretsFileManager;
    private readonly ISecretsInfoLoader _secretsInfoLoader;
    private readonly SolutionInfoLoader _solutionInfoLoader;
    private readonly IStringLocalizerFactory _stringLocalizerFactory;

    public KubernetesConnectCommand(
        IKubernetesTunnelService kubernetesTunnelService,
        KubernetesProfileInfoLoader kubernetesProfileInfoLoader,
        ISecretsFileManager secretsFileManager,
        ISecretsInfoLoader secretsInfoLoader,
        SolutionInfoLoader solutionInfoLoader,
        IStringLocalizerFactory stringLocalizerFactory)
    {
        _kubernetesTunnelService = kubernetesTunnelService;
        _kubernetesProfileInfoLoader = kubernetesProfileInfoLoader;
        _secretsFileManager = secretsFileManager;
        _secretsInfoLoader = secretsInfoLoader;
        _solutionInfoLoader = solutionInfoLoader;
        _stringLocalizerFactory = stringLocalizerFactory;

        // The license requirement and the limitation message are base-class properties, fixed here
        // for this command when it is constructed.
        MinAcceptableLicenseType = StudioModelHandler.GetK8sIntegrationMinAcceptableLicenseType();
        LimitationWarningMessage = LocalizableString.Create<AbpStudioResource>("KubernetesIntegrationLimitationMessage");
        
        // Until Logger is reassigned, every progress message that ExecuteAsync logs goes to a
        // no-op logger and is discarded.
        Logger = NullLogger<KubernetesConnectCommand>.Instance;
    }
    
    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // The access check comes before any file lookup or secrets write, so those steps happen
        // only after it.
        ThrowIfNotAccessible(_stringLocalizerFactory);
        
        var solutionPath = GetTargetSolutionPath(commandLineArgs);

        // The profile is resolved before the password step because the secrets are keyed by the
        // resolved profile's name.
        var profile = await GetProfile(commandLineArgs);

        await SetWireGuardPasswordIfNeeded(commandLineArgs, solutionPath, profile.Name);

        // The same id is passed later to DisconnectAsync, which ties the close to this connection.
        var taskId = Guid.NewGuid();
        Logger.LogInformation("Creating a tunnel to kubernetes...");

        await _kubernetesTunnelService.ConnectAsync(profile, taskId, solutionPath, default); 

        Logger.LogInformation("Tunnel created.");

        Logger.LogInformation("Press CTRL+C to close the tunnel and exit.");

        var taskCompletionSource = new TaskCompletionSource();

        // The handler is attached only after ConnectAsync has finished. An event handler cannot be
        // awaited, so AsyncHelper.RunSync runs the disconnect synchronously inside it.
        Console.CancelKeyPress += (sender, e) =>
        {
            Console.WriteLine("Closing the tunnel...");

            AsyncHelper.RunSync(() => _kubernetesTunnelService.DisconnectAsync(profile, taskId));
            
            Console.WriteLine("The tunnel closed.");

            // Cancelling the event stops Ctrl+C from terminating the process, which lets the
            // awaited task complete and ExecuteAsync return normally. TrySetResult is used because
            // SetResult would throw on a second press, once the source is already completed.
            e.Cancel = true;
            taskCompletionSource.TrySetResult();
        };

        await taskCompletionSource.Task;
    }

    /// <summary>
    /// A non-blank -sp/--solution-path value is returned exactly as given, even when it is
    /// relative. Otherwise PathHelper.FindFileUpwards is asked for a *.abpsln file, and a usage
    /// error is thrown if it returns null.
    /// </summary>
    private string GetTargetSolutionPath(CommandLineArgs commandLineArgs)
    {
        var solutionPath = commandLineArgs.Options.GetOrNull(Options.SolutionPath.Short, Options.SolutionPath.Long);

        if (!solutionPath.IsNullOrWhiteSpace())
        {
            return solutionPath;
        }
        
        solutionPath = PathHelper.FindFileUpwards(FileSystem, "*.abpsln");

        if (solutionPath == null)
        {
            throw new CliUsageException("Could not find the solution path.");
        }
        
        return solutionPath;
    }

    /// <summary>
    /// If -wp/--wireguard-password is absent, nothing is loaded or saved. Otherwise the solution is
    /// loaded only to get its id. The profile's secrets for that id and profile name are loaded,
    /// the password is set under AbpStudioConsts.WireGuardPasswordSecretKey, and the whole set is
    /// saved back.
    /// </summary>
    private async Task SetWireGuardPasswordIfNeeded(CommandLineArgs args, string solutionPath, string profileName)
    {
        var password = args.Options.GetOrNull(Options.WireGuardPassword.Short, Options.WireGuardPassword.Long);
        
        if (password == null)
        {
            return;
        }
        
        var solution = await _solutionInfoLoader.LoadAsync(solutionPath);
        
        var secrets = await _secretsInfoLoader.LoadKubernetesProfileSecretsAsync(solution.Id, profileName);
        
        secrets[AbpStudioConsts.WireGuardPasswordSecretKey] = password;
        
        await _secretsFileManager.SaveKubernetesProfileSecretsAsync(solution.Id, profileName, secrets);
    }

    /// <summary>
    /// With no -p, the profile is built from the namespace and context options. A value not ending
    /// in .abpk8s.json (case-sensitive) is treated as a profile name. Anything else is a file path.
    /// Example: -p k8s/Default.abpk8s.json run in /work loads /work/k8s/Default.abpk8s.json as
    /// profile "Default".
    /// </summary>
    private async Task<KubernetesProfileInfo> GetProfile(CommandLineArgs args)
    {
        var profile = args.Options.GetOrNull(Options.Profile.Short, Options.Profile.Long);

        if (profile == null)
        {
            return GetProfileFromArgs(args);
        }

        if (!profile.EndsWith(".abpk8s.json"))
        {
            return await FindProfileByName(profile);
        }

        if (!FileSystem.Path.IsPathRooted(profile))
        {
            profile = FileSystem.Path.Combine(FileSystem.Directory.GetCurrentDirectory(), profile);
        }

        // The directories and the .abpk8s.json suffix are removed, so the profile name comes from
        // the file name alone.
        var profileName = Path.GetFileName(profile).RemovePostFix(".abpk8s.json");

        return await _kubernetesProfileInfoLoader.LoadAsync(profileName, profile);
    }

    /// <summary>
    /// The lookup first tries &lt;name&gt;.abpk8s.json in the current directory. Next it takes the
    /// first *.abpsln in that directory only, without searching parents, and matches a Kubernetes
    /// profile by exact name. A missing solution file or no match throws a usage error that carries
    /// the usage text.
    /// </summary>
    private async Task<KubernetesProfileInfo> FindProfileByName(string name)
    {
        var profileJsonFilePath = FileSystem.Path.Combine(FileSystem.Directory.GetCurrentDirectory(), name + ".abpk8s.json");

        if (FileSystem.File.Exists(profileJsonFilePath))
        {
            return await _kubernetesProfileInfoLoader.LoadAsync(name, profileJsonFilePath);
        }

        var solutionPath = FileSystem.Directory
            .GetFiles(FileSystem.Directory.GetCurrentDirectory(), "*.abpsln", SearchOption.TopDirectoryOnly)
            .FirstOrDefault();
        
        if (solutionPath == null)
        {
            throw new CliUsageException(GetUsageInfo());
        }
        
        var solution = await _solutionInfoLoader.LoadAsync(solutionPath);

        var profileInfo = solution.KubernetesProfiles.FirstOrDefault(x => x.Name == name);

        if (profileInfo == null)
        {
            throw new CliUsageException(GetUsageInfo());
        }

        return profileInfo;
    }

    /// <summary>
    /// Builds an unsaved profile in memory. The namespace is required, and the context falls back
    /// to docker-desktop. Example: "-ns mycrm" alone gives namespace mycrm with context
    /// docker-desktop.
    /// </summary>
    private KubernetesProfileInfo GetProfileFromArgs(CommandLineArgs args)
    {
        var k8sNamespace = args.Options.GetOrNull(Options.Namespace.Short, Options.Namespace.Long);
        var context = args.Options.GetOrNull(Options.Context.Short, Options.Context.Long) ?? "docker-desktop";
        
        if (k8sNamespace == null)
        {
            throw new CliUsageException(GetUsageInfo());
        }
        
        return new KubernetesProfileInfo(null, null)
        {
            Namespace = k8sNamespace,
            Context = context
        };
    }

    /// <summary>
    /// The examples appear only when HasAccess is true. Otherwise the default authorization message
    /// is shown, with a blank line before and after in both cases.
    /// </summary>
    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");

        if (HasAccess())
        {
            sb.AppendLine("Usage:");
            sb.AppendLine("");
            sb.AppendLine("  abp kube-connect -p Default.abpk8s.json");
            sb.AppendLine("  abp kube-connect -p D:\\MyMicroservice\\etc\\k8s-profiles\\Default.abpk8s.json");
            sb.AppendLine("  abp kube-connect -p Default");
            sb.AppendLine("  abp kube-connect -c docker-desktop -ns mycrm");
        }
        else
        {
            sb.AppendLine(DefaultAuthorizationInfoMessage);
        }

        sb.AppendLine("");

        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Creates a tunnel for kubernetes";
    }
    
    /// <summary>
    /// Every lookup passes both the short and the long key to GetOrNull, so -sp and --solution-path
    /// are interchangeable.
    /// </summary>
    public static class Options
    {
        public static class Profile
        {
            public const string Short = "p";
            public const string Long = "profile";
        }
        
        public static class SolutionPath
        {
            public const string Short = "sp";
            public const string Long = "solution-path";
        }
        
        public static class Context
        {
            public const string Short = "c";
            public const string Long = "context";
        }
        
        public static class Namespace
        {
            public const string Short = "ns";
            public const string Long = "namespace";
        }
        
        public static class WireGuardPassword
        {
            public const string Short = "wp";
            public const string Long = "wireguard-password";
        }
    }
}
