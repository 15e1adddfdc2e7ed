/*
 * Copies user choices from a JSON object onto a template configuration. It sets only the
 * properties whose capability interfaces the configuration implements. Each value is read under
 * the camel-cased property name. String options are required: a missing key throws
 * ArgumentNullException. Flag options are true only when the token's text equals "True", so a
 * missing key means false. The checks are independent, so a configuration that implements several
 * interfaces has each group filled in turn.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Localization;
using Volo.Abp.Studio.LanguageSelection;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates;

public static class TemplateConfigExtensions
{
    /// <summary>
    /// Property names become JSON keys through ToCamelCase on nameof, so a renamed property
    /// silently changes the key it reads.
    /// </summary>
    public static void FillFromJson(this SolutionBuilderTemplateConfig config, JObject configAsJsonObject)
    {
        if (config is ITemplateConfigWithDatabaseProvider withDatabaseProvider)
        {
            // Reads the key "databaseProvider". If it is absent, the JObject indexer gives null,
            // the ?. chain gives null, and the ?? throws.
            withDatabaseProvider.DatabaseProvider = (configAsJsonObject[nameof(ITemplateConfigWithDatabaseProvider.DatabaseProvider).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
            // A JSON true turns into "True" and so sets the flag. The JSON string "true" turns
            // into "true", which does not equal bool.TrueString, so the flag stays false.
            withDatabaseProvider.CreateInitialMigration = (configAsJsonObject[nameof(ITemplateConfigWithDatabaseProvider.CreateInitialMigration).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithDatabaseManagementSystem withDatabaseManagementSystem)
        {
            // Both the management system name and its builder extension method are required. If
            // either key is missing, filling stops partway with an exception, and the values
            // already set stay set.
            withDatabaseManagementSystem.DatabaseManagementSystem =
                (configAsJsonObject[nameof(ITemplateConfigWithDatabaseManagementSystem.DatabaseManagementSystem)
                    .ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();

            withDatabaseManagementSystem.DatabaseManagementSystemBuilderExtensionMethod =
                (configAsJsonObject[
                    nameof(ITemplateConfigWithDatabaseManagementSystem.DatabaseManagementSystemBuilderExtensionMethod)
                        .ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
        }

        if (config is ITemplateConfigWithConnectionString withConnectionString)
        {
            withConnectionString.ConnectionString = (configAsJsonObject[nameof(ITemplateConfigWithConnectionString.ConnectionString).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
        }

        if (config is ITemplateConfigWithDatabaseMigrator withDatabaseMigrator)
        {
            // Absent or false keeps the migrator off; only a JSON true runs it.
            withDatabaseMigrator.RunDbMigrator = (configAsJsonObject[nameof(ITemplateConfigWithDatabaseMigrator.RunDbMigrator)
                .ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithUiFramework uiFrameworkSelection)
        {
            // The UI framework is always required for configurations of this kind, even when no UI
            // is wanted, so the JSON must still carry some value.
            uiFrameworkSelection.UiFramework = (configAsJsonObject[nameof(ITemplateConfigWithUiFramework.UiFramework).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
        }

        if (config is ITemplateConfigWithMobileFramework mobileFrameworkSelection)
        {
            mobileFrameworkSelection.MobileFramework = (configAsJsonObject[nameof(ITemplateConfigWithMobileFramework.MobileFramework).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
        }

        if (config is ITemplateConfigWithThemeSelection themeSelection)
        {
            // Theme, theme style and menu placement are read separately. Each must be present, or
            // the method throws before it reaches the later groups.
            themeSelection.Theme = (configAsJsonObject[nameof(ITemplateConfigWithThemeSelection.Theme).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
        }

        if (config is ITemplateConfigWithThemeStyleSelection themeStyleSelection)
        {
            themeStyleSelection.ThemeStyle = (configAsJsonObject[nameof(ITemplateConfigWithThemeStyleSelection.ThemeStyle).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
        }

        if (config is ITemplateConfigWithThemeMenuPlacementSelection themeMenuPlacementSelection)
        {
            themeMenuPlacementSelection.ThemeMenuPlacement = (configAsJsonObject[nameof(ITemplateConfigWithThemeMenuPlacementSelection.ThemeMenuPlacement).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
        }

        if (config is ITemplateConfigWithInstallLibsOption installLibsOption)
        {
            installLibsOption.RunInstallLibs = (configAsJsonObject[nameof(ITemplateConfigWithInstallLibsOption.RunInstallLibs).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithBundlingOption runBundlingOption)
        {
            runBundlingOption.RunBundling = (configAsJsonObject[nameof(ITemplateConfigWithBundlingOption.RunBundling).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithProgressiveWebApp progressiveWebApp)
        {
            progressiveWebApp.ProgressiveWebApp = (configAsJsonObject[nameof(ITemplateConfigWithProgressiveWebApp.ProgressiveWebApp).ToCamelCase()])?.ToString() == bool.TrueString;
            // The two progressive web app flags are read independently. The code does not tie
            // RunProgressiveWebAppSupport to ProgressiveWebApp being true.
            progressiveWebApp.RunProgressiveWebAppSupport = (configAsJsonObject[nameof(ITemplateConfigWithProgressiveWebApp.RunProgressiveWebAppSupport).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithTieredOption tiered)
        {
            tiered.Tiered = (configAsJsonObject[nameof(ITemplateConfigWithTieredOption.Tiered).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithSeparateTenantSchema withSeparateTenantSchema)
        {
            withSeparateTenantSchema.SeparateTenantSchema = (configAsJsonObject[nameof(ITemplateConfigWithSeparateTenantSchema.SeparateTenantSchema).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithTestProjectsOption testProjectsOption)
        {
            testProjectsOption.IncludeTests = (configAsJsonObject[nameof(ITemplateConfigWithTestProjectsOption.IncludeTests).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithPublicWebsite publicWebsite)
        {
            publicWebsite.PublicWebsite = (configAsJsonObject[nameof(ITemplateConfigWithPublicWebsite.PublicWebsite).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithKubernetesConfiguration withKubernetesConfiguration)
        {
            withKubernetesConfiguration.KubernetesConfiguration = (configAsJsonObject[nameof(ITemplateConfigWithKubernetesConfiguration.KubernetesConfiguration).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithMultiTenancyOption multiTenancyOption)
        {
            multiTenancyOption.MultiTenancy = (configAsJsonObject[nameof(ITemplateConfigWithMultiTenancyOption.MultiTenancy).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithChatModuleOption chatModuleOption)
        {
            chatModuleOption.Chat = (configAsJsonObject[nameof(ITemplateConfigWithChatModuleOption.Chat).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithAuditLoggingOption auditLogginOption)
        {
            auditLogginOption.AuditLogging = (configAsJsonObject[nameof(ITemplateConfigWithAuditLoggingOption.AuditLogging).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithGdprOption gdprOption)
        {
            gdprOption.Gdpr = (configAsJsonObject[nameof(ITemplateConfigWithGdprOption.Gdpr).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithFileManagementModuleOption fileManagementOption)
        {
            fileManagementOption.FileManagement = (configAsJsonObject[nameof(ITemplateConfigWithFileManagementModuleOption.FileManagement).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithOpenIddictAdminUiOption openIddictAdminUiOption)
        {
            openIddictAdminUiOption.OpenIddictAdmin = (configAsJsonObject[nameof(ITemplateConfigWithOpenIddictAdminUiOption.OpenIddictAdmin).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithLanguageManagementOption languageManagementOption)
        {
            languageManagementOption.LanguageManagement = (configAsJsonObject[nameof(ITemplateConfigWithLanguageManagementOption.LanguageManagement).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithTextTemplateManagementOption textTemplateManagementOption)
        {
            textTemplateManagementOption.TextTemplateManagement = (configAsJsonObject[nameof(ITemplateConfigWithTextTemplateManagementOption.TextTemplateManagement).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithCmsKitOption cmsKitOption)
        {
            // The property is spelled Cmskit, so the key read is "cmskit". A key spelled "cmsKit"
            // would not match, and the flag would stay false.
            cmsKitOption.Cmskit = (configAsJsonObject[nameof(ITemplateConfigWithCmsKitOption.Cmskit).ToCamelCase()])?.ToString() == bool.TrueString;
        }

        if (config is ITemplateConfigWithLocalReferenceOption localReferenceOption)
        {
            localReferenceOption.UseLocalReferences = (configAsJsonObject[nameof(ITemplateConfigWithLocalReferenceOption.UseLocalReferences).ToCamelCase()])?.ToString() == bool.TrueString;
            // The three repository paths are read only when local references are on, and then all
            // of them are required. When local references are off, the paths keep whatever values
            // they had before.
            if (localReferenceOption.UseLocalReferences)
            {
                localReferenceOption.LocalAbpCommercialRepositoryPath =
                    (configAsJsonObject[
                        nameof(ITemplateConfigWithLocalReferenceOption.LocalAbpCommercialRepositoryPath).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
                localReferenceOption.LocalAbpFrameworkRepositoryPath =
                    (configAsJsonObject[
                        nameof(ITemplateConfigWithLocalReferenceOption.LocalAbpFrameworkRepositoryPath).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
                localReferenceOption.LocalAbpStudioRepositoryPath =
                    (configAsJsonObject[
                        nameof(ITemplateConfigWithLocalReferenceOption.LocalAbpStudioRepositoryPath).ToCamelCase()])?.ToString() ?? throw new ArgumentNullException();
            }
        }

        if (config is ITemplateConfigWithOutputFolderAndSolutionName withOutputFolderAndSolutionName)
        {
            // The solution name is nested: the value at solutionName.fullName is read and passed
            // to SolutionName.Parse. If either level is missing, ArgumentNullException is thrown.
            withOutputFolderAndSolutionName.SolutionName =
                SolutionName.Parse(configAsJsonObject[nameof(ITemplateConfigWithOutputFolderAndSolutionName.SolutionName).ToCamelCase()]?[nameof(Volo.Abp.Cli.ProjectBuilding.SolutionName.FullName).ToCamelCase()]?.ToString() ?? throw new ArgumentNullException());
        }
        
        if (config is ITemplateConfigWithLanguageSelection withLanguageSelection)
        {
            // The selected languages are deserialized as a list of LanguageInfo. A missing key
            // gives null here.
            var languages = configAsJsonObject[nameof(ITemplateConfigWithLanguageSelection.SelectedLanguages).ToCamelCase()]?.ToObject<List<LanguageInfo>>();
            // A null or empty selection falls back to every available language, ordered with
            // English first. The property therefore is never left null or empty.
            if (languages.IsNullOrEmpty())
            {
                languages = StudioLanguageSelectionProvider.OrderByEnglishFirst(StudioLanguageSelectionProvider.GetAvailableLanguages());
            }

            withLanguageSelection.SelectedLanguages = languages;
        }
    }
}
