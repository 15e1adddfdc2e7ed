/*
 * Registers the Studio CLI with the ABP module system. When services are configured, it maps
 * command names to command types and names the solution and module template services along with
 * their defaults. It also sets the tool name and adds a named HTTP client. All of this goes
 * through option delegates and service registrations, so nothing runs until the options or the
 * client are resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using System.IO.Abstractions;
using System.Net.Http;
using Volo.Abp.Cli;
using Volo.Abp.Modularity;
using Volo.Abp.Studio.Cli.Commands;
using Volo.Abp.Studio.Cli.Commands.ModuleSource;
using Volo.Abp.Studio.Cli.SolutionTemplates.Empty;
using Volo.Abp.Studio.Cli.SolutionTemplates.Empty.Module;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.Cli;

/// <summary>
/// Depending on these modules makes ABP configure them before this one, so the assignments below
/// can replace command entries they registered under the same names.
/// </summary>
[DependsOn(typeof(AbpStudioDomainModule),
    typeof(AbpCliCoreModule)
    )]
public class AbpStudioCliCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpCliOptions>(options =>
        {
            // Each entry maps the word typed after the tool name to the command type that is
            // resolved and run for it; assigning through the indexer overwrites any earlier entry
            // with that key.
            options.Commands["new"] = typeof(NewSolutionCommand);
            options.Commands["new-module"] = typeof(NewModuleCommand);
            options.Commands["new-package"] = typeof(NewPackageCommand);
            options.Commands["add-package-ref"] = typeof(AddPackageReferenceCommand);
            options.Commands["analyse"] = typeof(AnalyseCommand);
            // Both spellings resolve to the same command type.
            options.Commands["analyze"] = typeof(AnalyseCommand);
            options.Commands["init-solution"] = typeof(InitSolutionCommand);
            options.Commands["cli"] = typeof(StudioCliCommand);
            options.Commands["login"] = typeof(StudioLoginCommand);
            options.Commands["check-extensions"] = typeof(CheckExtensionsCommand);
            options.Commands["update"] = typeof(StudioUpdateCommand);
            // The three switch names share one command type.
            options.Commands["switch-to-preview"] = typeof(StudioSwitchCommands);
            options.Commands["switch-to-nightly"] = typeof(StudioSwitchCommands);
            options.Commands["switch-to-stable"] = typeof(StudioSwitchCommands);
            options.Commands["get-source"] = typeof(StudioGetSourceCommand);
            options.Commands["bundle"] = typeof(StudioBundleCommand);
            options.Commands["install-local-module"] = typeof(InstallLocalModuleCommand);
            options.Commands["install-module"] = typeof(InstallModuleCommand);
            options.Commands["add-source-code"] = typeof(AddSourceCodeCommand);
            options.Commands["kube-connect"] = typeof(KubernetesConnectCommand);
            options.Commands["kube-intercept"] = typeof(KubernetesInterceptCommand);
            options.Commands["list-templates"] = typeof(StudioListTemplatesCommand);
            options.Commands["list-modules"] = typeof(StudioListModulesCommand);
            options.Commands["list-module-sources"] = typeof(ListModuleSourcesCommand);
            options.Commands["add-module-source"] = typeof(AddModuleSourceCommand);
            options.Commands["delete-module-source"] = typeof(DeleteModuleSourceCommand);
            options.Commands["upgrade"] = typeof(UpgradeToProCommand);
            options.Commands["install-old-cli"] = typeof(InstallOldCliCommand);
            options.Commands["configure-hosts-file"] = typeof(ConfigureHostsFileCommand);
        });

        Configure<AbpStudioSolutionTemplateCliOptions>(options =>
        {
            // These keys must match the defaults set below, because a name missing from these
            // dictionaries makes the lookup methods of the options class throw a usage error.
            options.SolutionTemplateServices["empty"] = typeof(EmptySolutionTemplateCliService);
            options.ModuleTemplateServices["empty:empty"] = typeof(EmptyModuleSolutionTemplateCliService);
            options.DefaultSolutionTemplateName = "empty";
            options.DefaultModuleTemplateName = "empty:empty";
        });

        // A second Configure call on the same options type adds to the first; both delegates are
        // applied.
        Configure<AbpCliOptions>(options =>
        {
            options.ToolName = "ABP Studio CLI";
        });

        // Clients created under this name send the fixed User-Agent value with every request.
        context.Services.AddHttpClient(CliConsts.HttpClientName, client =>
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd("abp-studio-cli");
        });
    }
}
