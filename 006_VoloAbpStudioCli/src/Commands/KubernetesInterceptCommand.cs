/*
 * Sets up an interception of a Kubernetes service through IKubernetesTunnelService, tied to a
 * local C# project, and removes it when the user presses Ctrl+C. ExecuteAsync reads the service
 * name from the command target, then the namespace and context options, the project path and
 * optional port mappings. With these it calls InterceptServiceAsync under a fresh task id. The
 * Ctrl+C handler passes the same context, namespace, service, project and task id to
 * RemoveServiceInterceptionAsync. It then completes the TaskCompletionSource that keeps
 * ExecuteAsync waiting.
 */
using System;
using System.Collections.Generic;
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
using Volo.Abp.Studio.Kubernetes.Client;
using Volo.Abp.Studio.Kubernetes.Profiles;
using Volo.Abp.Studio.Kubernetes.Tuneling;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Localization;
using Volo.Abp.Studio.Telemetry.Attributes;
using Volo.Abp.Threading;

namespace Volo.Abp.Studio.Cli.Commands;

[SendsTelemetry]
public class KubernetesInterceptCommand : StudioConsoleCommandBase
{
    private readonly IKubernetesTunnelService _kubernetesTunnelService;
    private readonly KubernetesProfileInfoLoader _kubernetesProfileInfoLoader;
    private readonly IStringLocalizerFactory _stringLocalizerFactory;

    public KubernetesInterceptCommand(
        IKubernetesTunnelService kubernetesTunnelService,
        KubernetesProfileInfoLoader kubernetesProfileInfoLoader,
        IStringLocalizerFactory stringLocalizerFactory)
    {
        _kubernetesTunnelService = kubernetesTunnelService;
        _kubernetesProfileInfoLoader = kubernetesProfileInfoLoader;
        _stringLocalizerFactory = stringLocalizerFactory;

        MinAcceptableLicenseType = StudioModelHandler.GetK8sIntegrationMinAcceptableLicenseType();
        LimitationWarningMessage = LocalizableString.Create<AbpStudioResource>("KubernetesIntegrationLimitationMessage");
        
        // Until Logger is reassigned, the progress messages below go to a no-op logger and are
        // discarded.
        Logger = NullLogger<KubernetesInterceptCommand>.Instance;
    }
    
    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        ThrowIfNotAccessible(_stringLocalizerFactory);
        
        // The positional target of the command is the Kubernetes service name.
        var service = commandLineArgs.Target;
        
        // The namespace has no default and may be passed on as null. The context falls back to
        // docker-desktop.
        var serviceNamespace = commandLineArgs.Options.GetOrNull(Options.ServiceNamespace.Short, Options.ServiceNamespace.Long);
        var serviceContext = commandLineArgs.Options.GetOrNull(Options.ServiceContext.Short, Options.ServiceContext.Long) ?? "docker-desktop";

        var application = GetApplication(commandLineArgs);

        var portMapping = GetPortMappings(commandLineArgs);

        // The removal in the Ctrl+C handler reuses this id together with the same service
        // arguments.
        var taskId = Guid.NewGuid();

        Logger.LogInformation($"Intercepting '{service}' service...");

        await _kubernetesTunnelService.InterceptServiceAsync(
            serviceContext, serviceNamespace, service, application, portMapping, taskId);

        Logger.LogInformation("Service intercepted.");

        Logger.LogInformation("Press CTRL+C to remove the interception.");

        var taskCompletionSource = new TaskCompletionSource();

        // The handler is attached only after the interception exists, and removal runs
        // synchronously because the handler cannot be awaited.
        Console.CancelKeyPress += (sender, e) =>
        {
            Console.WriteLine("Removing the interception...");

            AsyncHelper.RunSync(() => _kubernetesTunnelService.RemoveServiceInterceptionAsync(serviceContext, serviceNamespace, service, application, taskId));
            
            Console.WriteLine("Interception removed.");

            // Cancelling the event keeps Ctrl+C from killing the process, so the awaited task
            // completes. TrySetResult does not throw if a later press finds the source already
            // completed.
            e.Cancel = true;
            taskCompletionSource.TrySetResult();
        };

        await taskCompletionSource.Task;
    }

    /// <summary>
    /// Returns null when the option is absent or blank, which is distinct from an empty list.
    /// Example: "8080:80,8081:443" gives two mappings, (8080, 80) and (8081, 443), and "8080" gives
    /// one single-port mapping.
    /// </summary>
    private List<KubernetesServicePortMappingInfo>? GetPortMappings(CommandLineArgs commandLineArgs)
    {
        var portMappings = commandLineArgs.Options.GetOrNull(Options.PortMappings.Short, Options.PortMappings.Long);

        if (portMappings.IsNullOrWhiteSpace())
        {
            return null;
        }

        var portMappingsList = new List<KubernetesServicePortMappingInfo>();

        // Empty entries, such as those from a doubled comma, are dropped. An entry with three or
        // more colon-separated parts matches no case and adds nothing. Non-numeric text makes
        // Convert.ToInt32 throw a FormatException.
        foreach (var pm in portMappings.Split(",", StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pm.Split(":");
            switch (parts.Length)
            {
                case 1:
                    portMappingsList.Add(new KubernetesServicePortMappingInfo(Convert.ToInt32(parts[0])));
                    break;
                case 2:
                    portMappingsList.Add(new KubernetesServicePortMappingInfo(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1])));
                    break;
            }
        }

        return portMappingsList;
    }

    /// <summary>
    /// With no -a/--application, the result is the first *.csproj in the top level of the current
    /// directory, or null if there is none. The ! only silences the nullable warning. A given
    /// relative path is combined with the current directory.
    /// </summary>
    private string GetApplication(CommandLineArgs args)
    {
        var application = args.Options.GetOrNull(Options.Application.Short, Options.Application.Long);
        
        if (application == null)
        {
            return Directory
                .GetFiles(Directory.GetCurrentDirectory(), "*.csproj", SearchOption.TopDirectoryOnly)
                .FirstOrDefault()!;
        }

        if (!FileSystem.Path.IsPathRooted(application))
        {
            application = FileSystem.Path.Combine(FileSystem.Directory.GetCurrentDirectory(), application);
        }
        
        return application;
    }

    /// <summary>
    /// The full usage and examples are shown only when HasAccess is true. Otherwise the default
    /// authorization message is shown.
    /// </summary>
    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");

        if (HasAccess())
        {
            sb.AppendLine("Usage:");
            sb.AppendLine("");
            sb.AppendLine("  abp kube-intercept <service-name> --namespace <service-namespace> --context <service-context> --application <service-c#-project-path> --port-mappings <port-mappings>");
            sb.AppendLine("");
            sb.AppendLine("  abp kube-intercept mycrm-product-service -ns mycrm -a MyCrm.ProductService.HttpApi.Host.csproj");
            sb.AppendLine("  abp kube-intercept mycrm-product-service -ns mycrm -a MyCrm.ProductService.HttpApi.Host.csproj -pm 8080:80,8081:443");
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

    public static class Options
    {
        
        public static class Application
        {
            public const string Short = "a";
            public const string Long = "application";
        }
        
        public static class PortMappings
        {
            public const string Short = "pm";
            public const string Long = "port-mappings";
        }
        
        /// <summary>
        /// Both the long key here and the connect command's context option are "context", but the
        /// short key is "sc" rather than "c".
        /// </summary>
        public static class ServiceContext
        {
            public const string Short = "sc";
            public const string Long = "context";
        }
        
        public static class ServiceNamespace
        {
            public const string Short = "ns";
            public const string Long = "namespace";
        }
    }
}
