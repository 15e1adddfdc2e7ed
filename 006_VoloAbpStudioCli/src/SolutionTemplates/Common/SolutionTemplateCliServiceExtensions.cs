/*
 * Reads parsed command-line options and writes them onto a template configuration, one extension
 * method per setting. Each method takes the SolutionTemplateCliService, for its file system and
 * logger, and the narrow ITemplateConfigWith... interface it fills. Most setters take one of two
 * shapes. A value option falls back to a template default, is checked against the template's valid
 * list and throws AbpStudioException with the allowed values. A presence flag's key turns a
 * feature on, or off for the no-, dont-, skip- and without- keys. Some setters read values set by
 * others: SetOutputFolder with the create-solution-folder key and SetConnectionString read
 * SolutionName, and SetCreateInitialMigrationsOption reads DatabaseProvider, so those must be set
 * first.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Studio.LanguageSelection;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates.Common.Helpers;
using Volo.Abp.Studio.SolutionTemplates.Common.Types;

namespace Volo.Abp.Studio.Cli.SolutionTemplates.Common;

/// <summary>
/// Extension methods on SolutionTemplateCliService that keep no state of their own, so every result
/// lands on the templateConfig argument passed in.
/// </summary>
public static class SolutionTemplateCliServiceExtensions
{
    /// <summary>
    /// Resolves the folder the solution is generated into. Example: with current directory /work,
    /// output-folder out and the create-solution-folder key, and solution name MyCompany.MyProject,
    /// the result is /work/out/MyCompany.MyProject. Without output-folder it would be
    /// /work/MyCompany.MyProject.
    /// </summary>
    public static void SetOutputFolder(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithOutputFolderAndSolutionName templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var outputFolder =
            commandLineArgs.Options.GetOrNull(
                Options.OutputFolder.Short,
                Options.OutputFolder.Long
            );

        // A blank or missing value means the current directory. A relative value is anchored to
        // the current directory, so later steps always get an absolute path, and a rooted value is
        // kept as given.
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            outputFolder = cliService.FileSystem.Directory.GetCurrentDirectory();
        }
        else if (!cliService.FileSystem.Path.IsPathRooted(outputFolder))
        {
            outputFolder = cliService.FileSystem.Path.Combine(cliService.FileSystem.Directory.GetCurrentDirectory(), outputFolder);
        }

        // Appends a subfolder named after the full solution name, so SolutionName must already be
        // set by SetSolutionName before this runs with that key present.
        if (commandLineArgs.Options.ContainsKey(Options.CreateSolutionFolder.Short) ||
            commandLineArgs.Options.ContainsKey(Options.CreateSolutionFolder.Long))
        {
            outputFolder = cliService.FileSystem.Path.Combine(outputFolder, templateConfig.SolutionName.FullName);
        }

        templateConfig.OutputFolder = outputFolder;

        cliService.Logger.LogInformation(
            "Output folder: " + templateConfig.OutputFolder
        );
    }

    /// <summary>
    /// Copies the solution-folder value exactly as typed, with no path resolution. When it is
    /// missing or whitespace the config keeps its existing value and nothing is logged.
    /// </summary>
    public static void SetSolutionFolder(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithSolutionFolder templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var solutionFolder =
            commandLineArgs.Options.GetOrNull(
                Options.SolutionFolder.Short,
                Options.SolutionFolder.Long
            );

        if (solutionFolder.IsNullOrWhiteSpace())
        {
            return;
        }

        templateConfig.SolutionFolder = solutionFolder;

        cliService.Logger.LogInformation(
            "Solution folder: " + templateConfig.SolutionFolder
        );
    }

    /// <summary>
    /// The open-source-template key overrides the license: it forces Pro off and marks
    /// UseOpenSourceTemplate. Otherwise Pro is true for any Studio license type other than
    /// OpenSource, and UseOpenSourceTemplate is left untouched. Nothing is logged here.
    /// </summary>
    public static void SetIsPro(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithProVersion templateConfig,
        CommandLineArgs commandLineArgs)
    {
        if (commandLineArgs.Options.ContainsKey(Options.UseOpenSourceTemplate.Short) ||
            commandLineArgs.Options.ContainsKey(Options.UseOpenSourceTemplate.Long))
        {
            templateConfig.Pro = false;
            templateConfig.UseOpenSourceTemplate = true;
            return;
        }

        templateConfig.Pro = StudioModelHandler.LicenseType != StudioLicenseType.OpenSource;
    }

    /// <summary>
    /// Takes the solution name from the command target after NamespaceHelper.NormalizeNamespace.
    /// With allowCompanyName false, a dotted name such as MyCompany.MyProject is rejected. The name
    /// is validated before it is parsed, so SolutionName is assigned only when both steps pass.
    /// </summary>
    public static void SetSolutionName(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithOutputFolderAndSolutionName templateConfig,
        CommandLineArgs commandLineArgs,
        bool allowCompanyName = true)
    {
        var solutionName = NamespaceHelper.NormalizeNamespace(commandLineArgs.Target);
        
        // A null result from normalization means no usable name was given; this surfaces as a
        // usage error rather than a Studio error.
        if (solutionName == null)
        {
            throw new CliUsageException("Solution name is missing!");
        }

        if (!allowCompanyName && solutionName.Contains('.'))
        {
            throw new CliUsageException("this template doesn't support '.' (dot) usage in the solution name!");
        }
        
        ProjectNameValidator.Validate(solutionName);
        templateConfig.SolutionName = SolutionName.Parse(solutionName);

        cliService.Logger.LogInformation(
            "Solution name: " + templateConfig.SolutionName.FullName
        );
    }
    
    /// <summary>
    /// The target solution path is required, and a missing or whitespace value throws
    /// CliUsageException. Unlike the output folder, it is stored as typed and never combined with
    /// the current directory.
    /// </summary>
    public static void SetTargetSolution(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithTargetSolution templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var targetSolution = commandLineArgs.Options.GetOrNull(Options.TargetSolution.Short, Options.TargetSolution.Long);

        if (string.IsNullOrWhiteSpace(targetSolution))
        {
            throw new CliUsageException("Target solution can not be null!");
        }

        templateConfig.TargetSolutionPath = targetSolution;
        
        cliService.Logger.LogInformation(
            "Target solution: " + templateConfig.TargetSolutionPath
        );
    }

    /// <summary>
    /// Picks one database provider. A typed value is lower-cased, so the user's casing does not
    /// matter, while the template default is used exactly as returned. Either value must appear in
    /// GetValidDatabaseProviders, or AbpStudioException carries the rejected value and the
    /// comma-joined allowed list.
    /// </summary>
    public static void SetDatabaseProvider(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithDatabaseProvider templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var databaseProvider =
            commandLineArgs.Options.GetOrNull(
                Options.DatabaseProvider.Short,
                Options.DatabaseProvider.Long
            )?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(databaseProvider))
        {
            databaseProvider = templateConfig.DefaultDatabaseProvider;
        }

        var validDatabaseProviders = templateConfig.GetValidDatabaseProviders();
        if (!validDatabaseProviders.Contains(databaseProvider))
        {
            throw new AbpStudioException("AbpStudio:NotValidDatabaseProvider")
                .WithData("DatabaseProvider", databaseProvider)
                .WithData("AllowedValues", string.Join(", ", validDatabaseProviders));
        }

        templateConfig.DatabaseProvider = databaseProvider;
        
        cliService.Logger.LogInformation(
            "Database provider: " + templateConfig.DatabaseProvider
        );
    }
    
    /// <summary>
    /// Multi-provider form. A comma-separated value such as ef,mongodb becomes a set, so repeated
    /// entries collapse. Parts are not trimmed, so a space after a comma stays part of the value
    /// that is checked. When the option is absent, DefaultDatabaseProviders is used as is.
    /// </summary>
    public static void SetDatabaseProviders(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithDatabaseProviders templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var databaseProviders = commandLineArgs.Options.GetOrNull(
            Options.DatabaseProvider.Short,
            Options.DatabaseProvider.Long
        )?.ToLowerInvariant().Split(',').ToHashSet() ?? templateConfig.DefaultDatabaseProviders;
        
        var validDatabaseProviders = templateConfig.GetValidDatabaseProviders();
        
        // Every entry must be valid. An empty set skips the check and is stored; only the defaults
        // can supply one, since Split always yields at least one part.
        if ((databaseProviders.Count > 0)  && 
            !databaseProviders.All(d => validDatabaseProviders.Contains(d)))
        {
            throw new AbpStudioException("AbpStudio:NotValidDatabaseProvider")
                .WithData("DatabaseProvider", databaseProviders)
                .WithData("AllowedValues", string.Join(", ", validDatabaseProviders));
        }

        templateConfig.DatabaseProviders = databaseProviders;
        
        // Structured logging template: the set is passed as an argument rather than concatenated
        // into the message.
        cliService.Logger.LogInformation(
            "Database provider: {DatabaseProviders}", templateConfig.DatabaseProviders
        );
    }
    
    /// <summary>
    /// Acts only when DatabaseProvider is ef, so SetDatabaseProvider must run first. For any other
    /// provider, CreateInitialMigration keeps its prior value and nothing is logged. With ef,
    /// migrations are created unless the sm or skip-migrations key is present.
    /// </summary>
    public static void SetCreateInitialMigrationsOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithDatabaseProvider templateConfig,
        CommandLineArgs commandLineArgs)
    {
        if (templateConfig.DatabaseProvider != "ef")
        {
            return;
        }

        templateConfig.CreateInitialMigration = 
            !(commandLineArgs.Options.ContainsKey(Options.SkipCreatingInitialMigrations.Short) ||
              commandLineArgs.Options.ContainsKey(Options.SkipCreatingInitialMigrations.Long));
        
        cliService.Logger.LogInformation(
            "Create initial migrations: " + (templateConfig.CreateInitialMigration ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-out flag: the migrator runs unless the smr or skip-migrator key is present.
    /// </summary>
    public static void SetRunningDbMigrationOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithDatabaseMigrator templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.RunDbMigrator = 
            !(commandLineArgs.Options.ContainsKey(Options.SkipRunningMigrator.Short) ||
              commandLineArgs.Options.ContainsKey(Options.SkipRunningMigrator.Long));
        
        cliService.Logger.LogInformation(
            "Run database migrator: " + (templateConfig.RunDbMigrator ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-out flag: Kubernetes configuration is included unless the nkc or
    /// no-kubernetes-configuration key is present.
    /// </summary>
    public static void SetKubernetesConfigurationOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithKubernetesConfiguration templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.KubernetesConfiguration = 
            !(commandLineArgs.Options.ContainsKey(Options.NoKubernetesConfiguration.Short) ||
              commandLineArgs.Options.ContainsKey(Options.NoKubernetesConfiguration.Long));
        
        cliService.Logger.LogInformation(
            "Kubernetes configuration: " + (templateConfig.KubernetesConfiguration ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Same default-then-validate shape as SetDatabaseProvider, against GetValidUiFrameworks. For
    /// example, a typed MVC is compared as mvc, while DefaultUiFramework is compared unchanged.
    /// </summary>
    public static void SetUiFramework(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithUiFramework templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var uiFramework =
            commandLineArgs.Options.GetOrNull(
                Options.UiFramework.Short,
                Options.UiFramework.Long)?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(uiFramework))
        {
            uiFramework = templateConfig.DefaultUiFramework;
        }

        var validUiFrameworks = templateConfig.GetValidUiFrameworks();
        if (!validUiFrameworks.Contains(uiFramework))
        {
            throw new AbpStudioException("AbpStudio:NotValidUiFramework")
                .WithData("UiFramework", uiFramework)
                .WithData("AllowedValues", string.Join(", ", validUiFrameworks));
        }

        templateConfig.UiFramework = uiFramework;
        
        cliService.Logger.LogInformation(
            "UI framework: " + templateConfig.UiFramework
        );
    }
    
    /// <summary>
    /// Set form of SetUiFramework. Comma-separated input is lower-cased and split into a set,
    /// absent input falls back to DefaultUiFrameworks, and an empty set is stored without
    /// validation.
    /// </summary>
    public static void SetUiFrameworks(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithUiFrameworks templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var uiFrameworks =
            commandLineArgs.Options.GetOrNull(
                Options.UiFramework.Short,
                Options.UiFramework.Long)?.ToLowerInvariant().Split(',').ToHashSet()
           ?? templateConfig.DefaultUiFrameworks;

        var validUiFrameworks = templateConfig.GetValidUiFrameworks();
        if ((uiFrameworks.Count > 0) &&
            !uiFrameworks.All(v => validUiFrameworks.Contains(v)))
        {
            throw new AbpStudioException("AbpStudio:NotValidUiFramework")
                .WithData("UiFramework", uiFrameworks)
                .WithData("AllowedValues", string.Join(", ", validUiFrameworks));
        }
        
        templateConfig.UiFrameworks = uiFrameworks;
        
        cliService.Logger.LogInformation(
            "UI framework: {UiFrameworks}", templateConfig.UiFrameworks
        );
    }
    
    /// <summary>
    /// The default comes from the GetDefaultTheme() method rather than a property. Whichever value
    /// is used must be one of GetValidThemes(), or the exception lists them.
    /// </summary>
    public static void SetTheme(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithThemeSelection templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var theme =
            commandLineArgs.Options.GetOrNull(
                Options.Theme.Short,
                Options.Theme.Long)?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(theme))
        {
            theme = templateConfig.GetDefaultTheme();
        }

        var validThemes = templateConfig.GetValidThemes();
        if (!validThemes.Contains(theme))
        {
            throw new AbpStudioException("AbpStudio:NotValidTheme")
                .WithData("Theme", theme)
                .WithData("AllowedValues", string.Join(", ", validThemes));
        }

        templateConfig.Theme = theme;
        
        cliService.Logger.LogInformation(
            "Theme: " + templateConfig.Theme
        );
    }
    
    /// <summary>
    /// A template with no valid theme styles skips this option entirely, leaving ThemeStyle
    /// untouched and ignoring any theme-style value. Otherwise it defaults through
    /// GetDefaultThemeStyle and validates like SetTheme.
    /// </summary>
    public static void SetThemeStyle(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithThemeStyleSelection templateConfig,
        CommandLineArgs commandLineArgs)
    {
        if (!templateConfig.GetValidThemeStyles().Any())
        {
            return;
        }


        var themeStyle =
            commandLineArgs.Options.GetOrNull(
                Options.ThemeStyle.Short,
                Options.ThemeStyle.Long)?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(themeStyle))
        {
            themeStyle = templateConfig.GetDefaultThemeStyle();
        }

        var validThemes = templateConfig.GetValidThemeStyles();
        if (!validThemes.Contains(themeStyle))
        {
            throw new AbpStudioException("AbpStudio:NotValidThemeStyle")
                .WithData("ThemeStyle", themeStyle)
                .WithData("AllowedValues", string.Join(", ", validThemes));
        }

        templateConfig.ThemeStyle = themeStyle;
        
        cliService.Logger.LogInformation(
            "Theme style: " + templateConfig.ThemeStyle
        );
    }
    
    /// <summary>
    /// Mirrors SetThemeStyle. It returns early when the template offers no menu placements;
    /// otherwise it defaults through GetDefaultThemeMenuPlacement and validates against the same
    /// list.
    /// </summary>
    public static void SetThemeMenuPlacement(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithThemeMenuPlacementSelection templateConfig,
        CommandLineArgs commandLineArgs)
    {
        if (!templateConfig.GetValidThemeMenuPlacements().Any())
        {
            return;
        }

        var themeMenuPlacement =
            commandLineArgs.Options.GetOrNull(
                Options.ThemeMenuPlacement.Short,
                Options.ThemeMenuPlacement.Long)?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(themeMenuPlacement))
        {
            themeMenuPlacement = templateConfig.GetDefaultThemeMenuPlacement();
        }

        var validThemeMenuPlacements = templateConfig.GetValidThemeMenuPlacements();
        if (!validThemeMenuPlacements.Contains(themeMenuPlacement))
        {
            throw new AbpStudioException("AbpStudio:NotValidThemeStyle")
                .WithData("ThemeMenuPlacement", themeMenuPlacement)
                .WithData("AllowedValues", string.Join(", ", validThemeMenuPlacements));
        }

        templateConfig.ThemeMenuPlacement = themeMenuPlacement;
        
        cliService.Logger.LogInformation(
            "Theme menu placement: " + templateConfig.ThemeMenuPlacement
        );
    }

    /// <summary>
    /// Single-value choice with the DefaultMobileFramework fallback. Typed input is lower-cased
    /// before it is matched against GetValidMobileFrameworks.
    /// </summary>
    public static void SetMobileFramework(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithMobileFramework templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var mobileFramework =
            commandLineArgs.Options.GetOrNull(
                Options.MobileFramework.Short,
                Options.MobileFramework.Long)?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(mobileFramework))
        {
            mobileFramework = templateConfig.DefaultMobileFramework;
        }

        var validMobileFrameworks = templateConfig.GetValidMobileFrameworks();
        if (!validMobileFrameworks.Contains(mobileFramework))
        {
            throw new AbpStudioException("AbpStudio:NotValidMobileFramework")
                .WithData("MobileFramework", mobileFramework)
                .WithData("AllowedValues", string.Join(", ", validMobileFrameworks));
        }

        templateConfig.MobileFramework = mobileFramework;
        
        cliService.Logger.LogInformation(
            "Mobile framework: " + templateConfig.MobileFramework
        );
    }
    
    /// <summary>
    /// Opt-in flag with two accepted long keys, tiered and separate-auth-server, and no short form.
    /// </summary>
    public static void SetTieredOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithTieredOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var tiered = commandLineArgs.Options.ContainsKey(Options.Tiered.Long) ||
            commandLineArgs.Options.ContainsKey(Options.Tiered.Alternative);

        templateConfig.Tiered = tiered;
        
        cliService.Logger.LogInformation(
            "Tiered: " + (templateConfig.Tiered ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// License gate first. Below Explorer, the kit is switched off, with nothing logged, unless the
    /// user is an old customer holding at least a Team license. Past the gate the kit is on by
    /// default, and the without-cms-kit key turns it off. So an old customer with a Team license
    /// still gets the choice, while other users below Explorer never do.
    /// </summary>
    public static void SetCmsKitOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithCmsKitOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        if(StudioModelHandler.LicenseType < StudioLicenseType.Explorer)
        {
            // StudioLicenseType.Team > LicenseType is true when the license ranks below Team, so
            // either a non-old customer or a license below Team ends here.
            if(!StudioModelHandler.IsOldCustomer() || StudioLicenseType.Team > StudioModelHandler.LicenseType) 
            {
                templateConfig.Cmskit = false;
                return;                
            }
        }
        
        // Only the long key is checked, since the option has no short form.
        var cmskit = !commandLineArgs.Options.ContainsKey(Options.CmsKit.Long);

        templateConfig.Cmskit = cmskit;
        
        cliService.Logger.LogInformation(
            "Cms-Kit: " + (templateConfig.Cmskit ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-in: the sample CRUD page is added only with the scp or sample-crud-page key.
    /// </summary>
    public static void SetBooksSampleOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithBooksSample templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var booksSample = commandLineArgs.Options.ContainsKey(Options.BooksSample.Short) ||
                          commandLineArgs.Options.ContainsKey(Options.BooksSample.Long);

        templateConfig.BooksSample = booksSample;
        
        cliService.Logger.LogInformation(
            "Sample Crud Page: " + (templateConfig.BooksSample ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-in, long key only: public-website.
    /// </summary>
    public static void SetPublicWebSiteOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithPublicWebsite templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var publicWebSite = commandLineArgs.Options.ContainsKey(Options.PublicWebSite.Long);
        
        templateConfig.PublicWebsite = publicWebSite;
        
        cliService.Logger.LogInformation(
            "Public website: " + (templateConfig.PublicWebsite ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-in, long key only: separate-tenant-schema.
    /// </summary>
    public static void SetSeparateTenantSchemaOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithSeparateTenantSchema templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var separateTenantSchema = commandLineArgs.Options.ContainsKey(Options.SeparateTenantSchema.Long);

        templateConfig.SeparateTenantSchema = separateTenantSchema;
        
        cliService.Logger.LogInformation(
            "Separated tenant schema: " + (templateConfig.SeparateTenantSchema ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-in with the pwa or progressive-web-app key.
    /// </summary>
    public static void SetProgressiveWebAppOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithProgressiveWebApp templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var progressiveWebApp = commandLineArgs.Options.ContainsKey(Options.ProgressiveWebApp.Short) ||
                               commandLineArgs.Options.ContainsKey(Options.ProgressiveWebApp.Long);

        // Both properties receive the same value, so they never differ right after this call.
        templateConfig.ProgressiveWebApp = progressiveWebApp;
        templateConfig.RunProgressiveWebAppSupport = progressiveWebApp;
        
        cliService.Logger.LogInformation(
            "Progressive web app: " + (templateConfig.ProgressiveWebApp ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// The key is dont-run-install-libs, so its presence sets RunInstallLibs false; by default the
    /// step runs.
    /// </summary>
    public static void SetRunInstallLibsOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithInstallLibsOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.RunInstallLibs = 
            !(commandLineArgs.Options.ContainsKey(Options.InstallLibs.Long));
        
        cliService.Logger.LogInformation(
            "Run install-libs command: " + (templateConfig.RunInstallLibs ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-out: social logins stay on unless the nsl or no-social-logins key is present.
    /// </summary>
    public static void SetSocialLoginsOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithSocialLoginOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.SocialLogins = 
            !(commandLineArgs.Options.ContainsKey(Options.NoSocialLogin.Short) ||
              commandLineArgs.Options.ContainsKey(Options.NoSocialLogin.Long));
        
        cliService.Logger.LogInformation(
            "Social Logins: " + (templateConfig.SocialLogins ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Writes IncludeTests with tests on by default, turned off by the ntp or no-tests key.
    /// SetIncludeTestsOption writes the same property with the opposite default, so if both run,
    /// the later call decides.
    /// </summary>
    public static void SetIncludeNoTestsOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithTestProjectsOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.IncludeTests = 
            !(commandLineArgs.Options.ContainsKey(Options.NoTests.Short) ||
              commandLineArgs.Options.ContainsKey(Options.NoTests.Long));
        
        cliService.Logger.LogInformation(
            "Test Projects: " + (templateConfig.IncludeTests ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-in counterpart of SetIncludeNoTestsOption: tests are included only with the tp or tests
    /// key.
    /// </summary>
    public static void SetIncludeTestsOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithTestProjectsOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.IncludeTests = commandLineArgs.Options.ContainsKey(Options.Tests.Short) ||
              commandLineArgs.Options.ContainsKey(Options.Tests.Long);
        
        cliService.Logger.LogInformation(
            "Test Projects: " + (templateConfig.IncludeTests ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Opt-out: the example Grafana dashboard is added unless the ngd or no-grafana-dashboard key
    /// is present.
    /// </summary>
    public static void SetGrafanaDashboardOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithGrafanaDashboardOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.GrafanaDashboard = 
            !(commandLineArgs.Options.ContainsKey(Options.NoGrafanaDashboard.Short) ||
              commandLineArgs.Options.ContainsKey(Options.NoGrafanaDashboard.Long));
        
        cliService.Logger.LogInformation(
            "Add Example Grafana Dashboard: " + (templateConfig.GrafanaDashboard ? "Yes" : "No")
        );
    }

    /// <summary>
    /// Opt-in, long key only: aspire.
    /// </summary>
    public static void SetAspireOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithAspireOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.Aspire =
            commandLineArgs.Options.ContainsKey(Options.Aspire.Long);

        cliService.Logger.LogInformation(
            "Add .Net Aspire: " + (templateConfig.Aspire ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// The key is dont-run-bundling, so its presence sets RunBundling false; bundling runs by
    /// default.
    /// </summary>
    public static void SetRunBundlingOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithBundlingOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.RunBundling =
            !(commandLineArgs.Options.ContainsKey(Options.Bundle.Long));
        
        cliService.Logger.LogInformation(
            "Run bundling command: " + (templateConfig.RunBundling ? "Yes" : "No")
        );
    }

    /// <summary>
    /// Local references are opt-in through the lfr or local-framework-ref key. When the key is
    /// absent, the method returns before logging, and the three repository path properties keep
    /// whatever values they had.
    /// </summary>
    public static void SetLocalReferenceOption(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithLocalReferenceOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.UseLocalReferences =
            commandLineArgs.Options.ContainsKey(Options.UseLocalReferences.Short) ||
            commandLineArgs.Options.ContainsKey(Options.UseLocalReferences.Long);

        if (!templateConfig.UseLocalReferences)
        {
            return;
        }

        cliService.Logger.LogInformation(
            "Use local references: " + (templateConfig.UseLocalReferences ? "Yes" : "No")
        );

        // Each repository path is read from its long key only. It is stored even when null, but
        // logged only when given, and taken as typed with no resolution against the current
        // directory.
        templateConfig.LocalAbpFrameworkRepositoryPath =
            commandLineArgs.Options.GetOrNull(Options.AbpFrameworkRepositoryLocalPath.Long);

        if (templateConfig.LocalAbpFrameworkRepositoryPath is not null)
        {
            cliService.Logger.LogInformation(
                "Local ABP Framework repository: " + templateConfig.LocalAbpFrameworkRepositoryPath
            );
        }

        templateConfig.LocalAbpCommercialRepositoryPath =
            commandLineArgs.Options.GetOrNull(Options.AbpCommercialRepositoryLocalPath.Long);
        if (templateConfig.LocalAbpCommercialRepositoryPath is not null)
        {
            cliService.Logger.LogInformation(
                "Local ABP Commercial repository: " + templateConfig.LocalAbpCommercialRepositoryPath
            );
        }

        templateConfig.LocalAbpStudioRepositoryPath =
            commandLineArgs.Options.GetOrNull(Options.AbpStudioRepositoryLocalPath.Long);
                
        if (templateConfig.LocalAbpStudioRepositoryPath is not null)
        {
            cliService.Logger.LogInformation(
                "Local ABP Studio repository: " + templateConfig.LocalAbpStudioRepositoryPath
            );
        }
    }
    
    /// <summary>
    /// Chooses the database management system with the default-and-validate shape. It then derives
    /// DatabaseManagementSystemBuilderExtensionMethod from that choice through
    /// DatabaseManagementSystemTypes, so both properties are set together here.
    /// </summary>
    public static void SetDatabaseManagementSystem(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithDatabaseManagementSystem templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var databaseManagementSystem =
            commandLineArgs.Options.GetOrNull(
                Options.DatabaseManagementSystem.Short,
                Options.DatabaseManagementSystem.Long)?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(databaseManagementSystem))
        {
            databaseManagementSystem = templateConfig.DefaultDatabaseManagementSystem;
        }

        var validDatabaseManagementSystems = templateConfig.GetValidDatabaseManagementSystems();
        if (!validDatabaseManagementSystems.Contains(databaseManagementSystem))
        {
            throw new AbpStudioException("AbpStudio:NotValidDatabaseManagementSystem")
                .WithData("DatabaseManagementSystem", databaseManagementSystem)
                .WithData("AllowedValues", string.Join(", ", validDatabaseManagementSystems));
        }

        templateConfig.DatabaseManagementSystem = databaseManagementSystem;
        templateConfig.DatabaseManagementSystemBuilderExtensionMethod =
            DatabaseManagementSystemTypes.GetBuilderExtensionMethodName(databaseManagementSystem);
        
        cliService.Logger.LogInformation(
            "Database management system: " + templateConfig.DatabaseManagementSystem
        );
    }
    
    /// <summary>
    /// Stores the connection string, typed or from GetDefaultConnectionString(), then builds a
    /// separate copy used only for the log. ConnectionTested is reset to false at the end, so an
    /// earlier test result no longer counts once the string may have changed.
    /// </summary>
    public static void SetConnectionString(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithConnectionString templateConfig,
        CommandLineArgs commandLineArgs)
    {
        var connectionString =
            commandLineArgs.Options.GetOrNull(
                Options.ConnectionString.Short,
                Options.ConnectionString.Long);

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            connectionString = templateConfig.GetDefaultConnectionString();
        }
        
        // Assigned before the log copy is altered, so the stored string keeps the MyProjectName
        // placeholder and any password.
        templateConfig.ConnectionString = connectionString;
        
        // When the config also carries a solution name, the logged copy shows the real project
        // name in place of MyProjectName, which requires SetSolutionName to have run.
        if (templateConfig is ITemplateConfigWithOutputFolderAndSolutionName withSolutionName)
        {
            connectionString = connectionString.Replace(
                "MyProjectName", 
                withSolutionName.SolutionName.ProjectName
            );
        }

        // Masks the value of each password or pwd key, in any case, keeping the key's spelling;
        // the value ends at the next semicolon. Example: Server=db;PWD = secret;Database=x is
        // logged as Server=db;PWD=***;Database=x.
        if (connectionString != null)
        {
            connectionString = Regex.Replace(connectionString, @"(?i)(password|pwd)\s*=\s*[^;]*", "$1=***");
        }

        cliService.Logger.LogInformation(
            "Connection string: " + connectionString
        );

        templateConfig.ConnectionTested = false;
    }
    
    /// <summary>
    /// Ignores the command line. Every language from
    /// StudioLanguageSelectionProvider.GetAvailableLanguages is selected, ordered by
    /// OrderByEnglishFirst, and their display names are logged as one comma-separated string.
    /// </summary>
    public static void SetLanguages(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithLanguageSelection templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.SelectedLanguages =
            Studio.LanguageSelection.StudioLanguageSelectionProvider.OrderByEnglishFirst(
                StudioLanguageSelectionProvider.GetAvailableLanguages()
            );
        
        cliService.Logger.LogInformation(
            "Selected available languages."
        );

        var languages = string.Join(", ", templateConfig.SelectedLanguages.Select(l => l.DisplayName));
        
        cliService.Logger.LogInformation(
            "Languages: {Languages}", languages
        );
    }
    
    /// <summary>
    /// Takes no command-line input. It asks the template for its launch port names and replaces
    /// LaunchPorts with what RandomPortGenerator.GeneratePortsWithName returns for them. Nothing is
    /// logged.
    /// </summary>
    public static void SetRandomLaunchPorts(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithRandomLaunchPorts templateConfig)
    {
        var portNames = templateConfig.GetLaunchPortNames();
        templateConfig.LaunchPorts =
            RandomPortGenerator.GeneratePortsWithName(portNames);
    }
    
    /// <summary>
    /// Opt-out: multi-tenancy stays on unless the no-mt or no-multi-tenancy key is present.
    /// </summary>
    public static void SetMultiTenancy(
        this SolutionTemplateCliService cliService,
        ITemplateConfigWithMultiTenancyOption templateConfig,
        CommandLineArgs commandLineArgs)
    {
        templateConfig.MultiTenancy = 
            !(commandLineArgs.Options.ContainsKey(Options.MultiTenancy.Short) ||
              commandLineArgs.Options.ContainsKey(Options.MultiTenancy.Long));
        
        cliService.Logger.LogInformation(
            "Multi Tenancy: " + (templateConfig.MultiTenancy ? "Yes" : "No")
        );
    }
    
    /// <summary>
    /// Sets each module flag only when the concrete config implements that module's interface, and
    /// silently skips the rest. OpenIddict admin UI, GDPR, text template management, language
    /// management and audit logging are on unless their no- key is present. Chat and file
    /// management are off unless their key is present. Nothing is logged.
    /// </summary>
    public static void SetOptionalModules(
        this SolutionTemplateCliService cliService,
        SolutionBuilderTemplateConfig templateConfig,
        CommandLineArgs commandLineArgs)
    {
        if (templateConfig is ITemplateConfigWithOpenIddictAdminUiOption withOpenIddictAdminUi)
        {
            withOpenIddictAdminUi.OpenIddictAdmin = 
                !(commandLineArgs.Options.ContainsKey(Options.Modules.NoOpenIddictAdminUi));
        }
        
        if (templateConfig is ITemplateConfigWithChatModuleOption withChatModule)
        {
            withChatModule.Chat = 
                commandLineArgs.Options.ContainsKey(Options.Modules.Chat);
        }
        
        if (templateConfig is ITemplateConfigWithGdprOption withGdpr)
        {
            withGdpr.Gdpr = 
                !(commandLineArgs.Options.ContainsKey(Options.Modules.NoGdpr));
        }
        
        if (templateConfig is ITemplateConfigWithTextTemplateManagementOption withTextTemplateManagement)
        {
            withTextTemplateManagement.TextTemplateManagement = 
                !(commandLineArgs.Options.ContainsKey(Options.Modules.NoTextTemplateManagement));
        }
        
        if (templateConfig is ITemplateConfigWithLanguageManagementOption withLanguageManagement)
        {
            withLanguageManagement.LanguageManagement = 
                !(commandLineArgs.Options.ContainsKey(Options.Modules.NoLanguageManagement));
        }
        
        if (templateConfig is ITemplateConfigWithFileManagementModuleOption withFileManagementModule)
        {
            withFileManagementModule.FileManagement = 
                commandLineArgs.Options.ContainsKey(Options.Modules.FileManagement);
        }
        
        if (templateConfig is ITemplateConfigWithAuditLoggingOption withAuditLogging)
        {
            withAuditLogging.AuditLogging =
                !(commandLineArgs.Options.ContainsKey(Options.Modules.NoAuditLogging));
        }
    }
    
    /// <summary>
    /// Key names looked up in CommandLineArgs.Options. Short and Long are two spellings of one
    /// option, and each setter reading an option with both checks both. Keys starting with no-,
    /// dont-, skip- or without- switch off a feature that is otherwise on.
    /// </summary>
    public static class Options
    {
        /// <summary>
        /// The three repository path keys are long-only and are read by SetLocalReferenceOption
        /// only when local references are enabled.
        /// </summary>
        public static class AbpCommercialRepositoryLocalPath
        {
            public const string Long = "volo-path";
        }

        public static class AbpFrameworkRepositoryLocalPath
        {
            public const string Long = "abp-path";
        }

        public static class AbpStudioRepositoryLocalPath
        {
            public const string Long = "studio-path";
        }

        public static class Aspire
        {
            public const string Long = "aspire";
        }
        
        public static class BooksSample
        {
            public const string Short = "scp"; // SCP: sample crud page
            public const string Long = "sample-crud-page";
        }
        
        public static class Bundle
        {
            public const string Long = "dont-run-bundling";
        }
        
        public static class CmsKit
        {
            public const string Long = "without-cms-kit";
        }

        public static class ConnectionString
        {
            public const string Short = "cs"; 
            public const string Long = "connection-string"; 
        }
        
        public static class CreateSolutionFolder
        {
            public const string Short = "csf";
            public const string Long = "create-solution-folder";
        }

        public static class DatabaseManagementSystem
        {
            public const string Short = "dbms";
            public const string Long = "database-management-system";
        }

        public static class DatabaseProvider
        {
            public const string Short = "d";
            public const string Long = "database-provider";
        }
        
        public static class InstallLibs
        {
            public const string Long = "dont-run-install-libs";
        }

        public static class MobileFramework
        {
            public const string Short = "m";
            public const string Long = "mobile";
        }

        /// <summary>
        /// Module keys are single names with no Short/Long split, and SetOptionalModules reads each
        /// by that name alone.
        /// </summary>
        public static class Modules
        {
            public const string NoGdpr = "no-gdpr";
            public const string NoOpenIddictAdminUi = "no-openiddict-admin-ui";
            public const string NoAuditLogging = "no-audit-logging";
            public const string NoLanguageManagement = "no-language-management";
            public const string NoTextTemplateManagement = "no-text-template-management";
            public const string FileManagement = "file-management";
            public const string Chat = "chat";
        }
        
        public static class MultiTenancy
        {
            public const string Short = "no-mt";
            public const string Long = "no-multi-tenancy";
        }
        
        public static class NoGrafanaDashboard
        {
            public const string Short = "ngd";
            public const string Long = "no-grafana-dashboard";
        }
        
        public static class NoKubernetesConfiguration
        {
            public const string Short = "nkc";
            public const string Long = "no-kubernetes-configuration";
        }
        public static class NoSocialLogin
        {
            public const string Short = "nsl"; 
            public const string Long = "no-social-logins"; 
        }
        
        public static class NoTests
        {
            public const string Short = "ntp";
            public const string Long = "no-tests";
        }

        public static class OutputFolder
        {
            public const string Short = "o";
            public const string Long = "output-folder";
        }
        
        public static class ProgressiveWebApp
        {
            public const string Short = "pwa"; 
            public const string Long = "progressive-web-app";  
        }
        
        public static class PublicWebSite
        {
            public const string Long = "public-website";  
        }
        
        public static class ReadyConfigPath
        {
            public const string Short = "rcp";
            public const string Long = "ready-config-path";
        }
        
        public static class SeparateTenantSchema
        {
            public const string Long = "separate-tenant-schema";  
        }
        
        public static class SkipCreatingInitialMigrations
        {
            public const string Short = "sm";
            public const string Long = "skip-migrations";
        }
        
        public static class SkipRunningMigrator
        {
            public const string Short = "smr";
            public const string Long = "skip-migrator";
        }

        public static class SolutionFolder
        {
            public const string Short = "sf";
            public const string Long = "solution-folder";
        }

        public static class SolutionHistoryId
        {
            public const string Short = "shi";
            public const string Long = "solution-history-id";
        }

        public static class TargetSolution
        {
            public const string Short = "ts";
            public const string Long = "target-solution";
        }
        
        public static class Tests
        {
            public const string Short = "tp";
            public const string Long = "tests";
        }
        
        public static class Theme
        {
            public const string Short = "th";
            public const string Long = "theme";
        }

        public static class ThemeMenuPlacement
        {
            public const string Short = "tmp";
            public const string Long = "theme-menu-placement";
        }

        public static class ThemeStyle
        {
            public const string Short = "ts";
            public const string Long = "theme-style";
        }
        
        /// <summary>
        /// Has an Alternative long key instead of a Short one, and SetTieredOption accepts either.
        /// </summary>
        public static class Tiered
        {
            public const string Long = "tiered";
            public const string Alternative = "separate-auth-server";
        }

        public static class UiFramework
        {
            public const string Short = "u";
            public const string Long = "ui-framework";
        }

        public static class UseLocalReferences
        {
            public const string Short = "lfr";
            public const string Long = "local-framework-ref";
        }
        
        /// <summary>
        /// Checked first in SetIsPro, where its presence overrides the license-derived Pro value.
        /// </summary>
        public static class UseOpenSourceTemplate
        {
            public const string Short = "uost";
            public const string Long = "use-open-source-template";

        }
    }
}
