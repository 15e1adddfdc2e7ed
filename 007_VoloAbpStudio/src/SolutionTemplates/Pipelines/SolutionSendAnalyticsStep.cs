/*
 * Gathers a description of the generated solution and hands it to the CLI analytics collector, as
 * one step of the solution build pipeline. ExecuteAsync runs all of the work inside a catch-all,
 * so any failure while gathering or sending is swallowed and the build goes on.
 * ExecuteInternalAsync gets the collector and the CLI options from the context's service provider.
 * It then tests the template config against a series of capability interfaces and copies each
 * matching setting into the input. GetOptions does the same for secondary flags, collecting them
 * into a dictionary that is serialized as a JSON object string.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Cli;
using Volo.Abp.Cli.ProjectBuilding.Analyticses;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class SolutionSendAnalyticsStep : SolutionBuildPipelineStep
{
    /// <summary>
    /// Exceptions from resolving services, reading the config or calling the collector are all
    /// caught and discarded, so this step never fails the build; the only effect of a failure is
    /// that nothing is sent.
    /// </summary>
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        try
        {
            await ExecuteInternalAsync(context);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private async Task ExecuteInternalAsync(SolutionBuildPipelineContext context)
    {
        // GetRequiredService throws when the service is not registered. ExecuteAsync swallows that
        // exception, so a missing collector or missing options simply means no analytics are sent.
        var analyticsCollect = context.ServiceProvider.GetRequiredService<ICliAnalyticsCollect>();
        var options = context.ServiceProvider.GetRequiredService<IOptions<AbpCliOptions>>();

        var input = new CliAnalyticsCollectInputDto
        {
            Tool = options.Value.ToolName,
            TemplateName = context.TemplateName,
            Options = GetOptions(context)
        };

        // Each capability check uses `as`, which yields null when the config does not implement
        // the interface. Only implemented capabilities set a field on the input; the rest keep
        // their default values.
        var templateWithOutputFolderAndSolutionName = context.TemplateConfig as ITemplateConfigWithOutputFolderAndSolutionName;

        if (templateWithOutputFolderAndSolutionName != null)
        {
            input.ProjectName = templateWithOutputFolderAndSolutionName.SolutionName.FullName;
        }

        var templateWithDatabaseProvider = context.TemplateConfig as ITemplateConfigWithDatabaseProvider;

        if (templateWithDatabaseProvider != null)
        {
            input.DatabaseProvider = templateWithDatabaseProvider.DatabaseProvider;
        }

        // This check runs after the single-provider check, so a config that implements both
        // interfaces ends up with the joined list. For example, providers "ef" and "mongodb"
        // overwrite DatabaseProvider with "ef, mongodb".
        var templateWithDatabaseProviders = context.TemplateConfig as ITemplateConfigWithDatabaseProviders;

        if (templateWithDatabaseProviders != null)
        {
            input.DatabaseProvider = templateWithDatabaseProviders.DatabaseProviders.JoinAsString(", ");
        }

        var templateWithUiFramework = context.TemplateConfig as ITemplateConfigWithUiFramework;

        if (templateWithUiFramework != null)
        {
            input.UiFramework = templateWithUiFramework.UiFramework;
        }

        // The same ordering applies here: a config that implements both interfaces has UiFramework
        // overwritten by the comma-joined list of frameworks.
        var templateWithUiFrameworks = context.TemplateConfig as ITemplateConfigWithUiFrameworks;

        if (templateWithUiFrameworks != null)
        {
            input.UiFramework = templateWithUiFrameworks.UiFrameworks.JoinAsString(", ");
        }

        var templateWithTieredOption = context.TemplateConfig as ITemplateConfigWithTieredOption;

        if (templateWithTieredOption != null)
        {
            input.IsTiered = templateWithTieredOption.Tiered;
        }

        // A null "common" entry leaves TemplateVersion unset. An entry of another type makes the
        // cast throw, which aborts the step before CollectAsync, and ExecuteAsync then swallows
        // the exception.
        if ((TemplateRenderingContextCommonVariables)context.MainScribanScriptObject["common"] != null)
        {
            input.TemplateVersion =
                ((TemplateRenderingContextCommonVariables)context.MainScribanScriptObject["common"])
                .AbpStudioVersion;
        }

        // The input is sent only after every field has been filled. Any exception raised earlier
        // in this method means nothing is sent at all.
        await analyticsCollect.CollectAsync(input);
    }

    /// <summary>
    /// Each implemented capability adds one key, whose value is the setting's ToString(), so
    /// booleans appear as "True" or "False". The result is a flat JSON object of strings such as
    /// {"BooksSample":"True","IncludeTests":"False"}. A config with none of these capabilities
    /// yields "{}". Assigning through the indexer means a repeated key overwrites the earlier value
    /// instead of throwing.
    /// </summary>
    private string GetOptions(SolutionBuildPipelineContext context)
    {
        var optionsDictionary = new Dictionary<string, string>();

        var templateWithBooksSample = context.TemplateConfig as ITemplateConfigWithBooksSample;
        if (templateWithBooksSample != null)
        {
            optionsDictionary["BooksSample"] = templateWithBooksSample.BooksSample.ToString();
        }

        var templateWithDynamicLocalization = context.TemplateConfig as ITemplateConfigWithDynamicLocalization;
        if (templateWithDynamicLocalization != null)
        {
            optionsDictionary["DynamicLocalization"] = templateWithDynamicLocalization.DynamicLocalization.ToString();
        }

        var templateWithKubernetesConfiguration =
            context.TemplateConfig as ITemplateConfigWithKubernetesConfiguration;
        if (templateWithKubernetesConfiguration != null)
        {
            optionsDictionary["KubernetesConfiguration"] =
                templateWithKubernetesConfiguration.KubernetesConfiguration.ToString();
        }

        var templateWithMobileFramework = context.TemplateConfig as ITemplateConfigWithMobileFramework;
        if (templateWithMobileFramework != null)
        {
            // String settings such as this one are stored as they are, so a null value is written
            // as JSON null rather than being skipped.
            optionsDictionary["MobileFramework"] = templateWithMobileFramework.MobileFramework;
        }

        var templateWithPublicWebSite = context.TemplateConfig as ITemplateConfigWithPublicWebsite;
        if (templateWithPublicWebSite != null)
        {
            optionsDictionary["PublicWebsite"] = templateWithPublicWebSite.PublicWebsite.ToString();
        }

        var templateWithProgressiveWebApp = context.TemplateConfig as ITemplateConfigWithProgressiveWebApp;
        if (templateWithProgressiveWebApp != null)
        {
            optionsDictionary["ProgressiveWebApp"] = templateWithProgressiveWebApp.ProgressiveWebApp.ToString();
        }

        var templateWithThemeSelection = context.TemplateConfig as ITemplateConfigWithThemeSelection;
        if (templateWithThemeSelection != null)
        {
            optionsDictionary["Theme"] = templateWithThemeSelection.Theme;
        }

        var templateWithThemeStyleSelection = context.TemplateConfig as ITemplateConfigWithThemeStyleSelection;
        if (templateWithThemeStyleSelection != null)
        {
            optionsDictionary["ThemeStyle"] = templateWithThemeStyleSelection.ThemeStyle;
        }

        var templateWithThemeMenuPlacementSelection =
            context.TemplateConfig as ITemplateConfigWithThemeMenuPlacementSelection;
        if (templateWithThemeMenuPlacementSelection != null)
        {
            optionsDictionary["ThemeMenuPlacement"] = templateWithThemeMenuPlacementSelection.ThemeMenuPlacement;
        }

        var templateWithTestProjectsOption = context.TemplateConfig as ITemplateConfigWithTestProjectsOption;
        if (templateWithTestProjectsOption != null)
        {
            optionsDictionary["IncludeTests"] = templateWithTestProjectsOption.IncludeTests.ToString();
        }

        var templateWithDatabaseManagementSystem =
            context.TemplateConfig as ITemplateConfigWithDatabaseManagementSystem;
        if (templateWithDatabaseManagementSystem != null)
        {
            optionsDictionary["DatabaseManagementSystem"] = templateWithDatabaseManagementSystem
                .DatabaseManagementSystem;
        }

        var templateWithSeparateTenantSchema = context.TemplateConfig as ITemplateConfigWithSeparateTenantSchema;
        if (templateWithSeparateTenantSchema != null)
        {
            optionsDictionary["SeparateTenantSchema"] =
                templateWithSeparateTenantSchema.SeparateTenantSchema.ToString();
        }

        var templateWithGrafanaDashboardOption =
            context.TemplateConfig as ITemplateConfigWithGrafanaDashboardOption;
        if (templateWithGrafanaDashboardOption != null)
        {
            optionsDictionary["GrafanaDashboard"] =
                templateWithGrafanaDashboardOption.GrafanaDashboard.ToString();
        }

        var templateWithSocialLogin = context.TemplateConfig as ITemplateConfigWithSocialLoginOption;
        if (templateWithSocialLogin != null)
        {
            optionsDictionary["SocialLogins"] = templateWithSocialLogin.SocialLogins.ToString();
        }

        var templateWithMultiTenancyOption = context.TemplateConfig as ITemplateConfigWithMultiTenancyOption;
        if (templateWithMultiTenancyOption != null)
        {
            optionsDictionary["MultiTenancy"] = templateWithMultiTenancyOption.MultiTenancy.ToString();
        }

        // The pattern `is { Pro: true }` is false both for a null cast result and for Pro being
        // false. In either case every module flag below is left out, even when the config
        // implements those interfaces.
        var templateWithIsProOption = context.TemplateConfig as ITemplateConfigWithProVersion;
        if (templateWithIsProOption is { Pro: true })
        {
            var templateWithCmsKit = context.TemplateConfig as ITemplateConfigWithCmsKitOption;
            if (templateWithCmsKit != null)
            {
                optionsDictionary["Cmskit"] = templateWithCmsKit.Cmskit.ToString();
            }

            var templateWithLanguageManagement = context.TemplateConfig as ITemplateConfigWithLanguageManagementOption;
            if (templateWithLanguageManagement != null)
            {
                optionsDictionary["LanguageManagement"] =
                    templateWithLanguageManagement.LanguageManagement.ToString();
            }

            var templateWithTextTemplateManagement = context.TemplateConfig as ITemplateConfigWithTextTemplateManagementOption;
            if (templateWithTextTemplateManagement != null)
            {
                optionsDictionary["TextTemplateManagement"] =
                    templateWithTextTemplateManagement.TextTemplateManagement.ToString();
            }


            var templateWithGdpr = context.TemplateConfig as ITemplateConfigWithGdprOption;
            if (templateWithGdpr != null)
            {
                optionsDictionary["Gdpr"] = templateWithGdpr.Gdpr.ToString();
            }

            var templateWithOpenIddictAdmin = context.TemplateConfig as ITemplateConfigWithOpenIddictAdminUiOption;
            if (templateWithOpenIddictAdmin != null)
            {
                optionsDictionary["OpenIddictAdmin"] = templateWithOpenIddictAdmin.OpenIddictAdmin.ToString();
            }


            var templateWithChat = context.TemplateConfig as ITemplateConfigWithChatModuleOption;
            if (templateWithChat != null)
            {
                optionsDictionary["Chat"] = templateWithChat.Chat.ToString();
            }

            var templateWithFileManagement = context.TemplateConfig as ITemplateConfigWithFileManagementModuleOption;
            if (templateWithFileManagement != null)
            {
                optionsDictionary["FileManagement"] = templateWithFileManagement.FileManagement.ToString();
            }

            var templateWithAuditLogging = context.TemplateConfig as ITemplateConfigWithAuditLoggingOption;
            if (templateWithAuditLogging != null)
            {
                // The key differs from the property name. The keys written here are what the
                // analytics receive, so renaming one changes the reported data.
                optionsDictionary["AuditLoggingUI"] = templateWithAuditLogging.AuditLogging.ToString();
            }
        }

        // JsonSerializer is called with default options, so keys keep exactly the casing written
        // above.
        return JsonSerializer.Serialize(optionsDictionary);
    }
}
