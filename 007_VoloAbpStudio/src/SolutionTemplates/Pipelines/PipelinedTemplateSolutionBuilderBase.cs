/*
 * Builds a solution from a template by running an ordered list of pipeline steps over one shared
 * context. BuildAsync first runs the license and feature checks, then asks the overridable
 * AddStepsAsync for the step list. It then fills the common template variables, puts them into the
 * Scriban globals, and runs every step in sequence. Subclasses change the output by adding steps
 * through the empty hook methods, which sit before and after the four fixed steps. Afterwards it
 * looks in the output folder for the generated .abpsln or .abpmdl file and returns its path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.Authorization;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Studio.Limitations;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

/// <summary>
/// Base for template builders that describe generation as a list of SolutionBuildPipelineStep
/// objects, which all share one SolutionBuildPipelineContext.
/// </summary>
public abstract class PipelinedTemplateSolutionBuilderBase : TemplateSolutionBuilderBase
{
    /// <summary>
    /// Passed into every SolutionBuildPipelineContext this builder creates, so steps can read it as
    /// ExtensionName.
    /// </summary>
    private readonly string _extensionName;

    public PipelinedTemplateSolutionBuilderBase(string extensionName)
    {
        _extensionName = extensionName;
    }

    public override async Task<string?> BuildAsync(SolutionBuilderContext context)
    {
        // The config-specific license rules are added to the definition's checks before
        // ThrowIfNotAccessible is called, so that check can take them into account before any step
        // touches files.
        var definition = context.ServiceProvider.GetRequiredService<IOptions<AbpStudioSolutionTemplateOptions>>().Value
            .GetDefinition(context.TemplateName);
        ((ILimitedFeature)definition).TemporaryAdditionalChecks.Add(() => TemplateConfigLicenseCheck(context.TemplateConfig));
        ((ILimitedFeature)definition).ThrowIfNotAccessible(
            context.ServiceProvider.GetRequiredService<IStringLocalizerFactory>()
        );

        var steps = new List<SolutionBuildPipelineStep>();

        // Steps are only collected here; nothing runs until ExecuteStepsAsync.
        await AddStepsAsync(context, steps);

        var commonVariables = CreateCommonVariables(context);
        // The variables come from the virtual factory, so a subclass can return a derived type;
        // they are filled in before the pipeline context exists.
        await FillCommonVariablesAsync(context, commonVariables);

        var pipelineContext = new SolutionBuildPipelineContext(
            context,
            _extensionName,
            GetCustomSolutionNamePlaceholdersOrNull(context.TemplateConfig)
        );

        // Templates reach these values as common.*, next to the config.* entry that the context
        // constructor sets.
        pipelineContext.MainScribanScriptObject["common"] = commonVariables;
        
        await ExecuteStepsAsync(steps, pipelineContext);

        // Configs without an output folder and solution name have no file to locate, so null is
        // returned.
        if (context.TemplateConfig is ITemplateConfigWithOutputFolderAndSolutionName standardTemplateConfig)
        {
            return CalculateSolutionOrModulePath(standardTemplateConfig);
        }

        return null;
    }

    /// <summary>
    /// Searches only the top level of OutputFolder. With FullName "Acme.Bookstore" it matches
    /// "*Acme.Bookstore.abpsln" first. If that gives nothing, it falls back to
    /// "*Acme.Bookstore.abpmdl" and returns null when neither exists.
    /// </summary>
    private static string? CalculateSolutionOrModulePath(
        ITemplateConfigWithOutputFolderAndSolutionName standardTemplateConfig)
    {
        var solutionFilePath = Directory
            .GetFiles(
                standardTemplateConfig.OutputFolder,
                "*" + standardTemplateConfig.SolutionName.FullName + ".abpsln",
                SearchOption.TopDirectoryOnly
            ).FirstOrDefault();
        
        // FirstOrDefault yields null when nothing matched, and File.Exists returns false for null,
        // so that case also takes the .abpmdl fallback.
        if (!File.Exists(solutionFilePath))
        {
            return Directory
                .GetFiles(
                    standardTemplateConfig.OutputFolder,
                    "*" + standardTemplateConfig.SolutionName.FullName + ".abpmdl",
                    SearchOption.TopDirectoryOnly
                ).FirstOrDefault();
        }

        return solutionFilePath;
    }

    /// <summary>
    /// A custom placeholder replaces the context's default MyCompanyName.MyProjectName as the name
    /// that SolutionRenameStep searches for.
    /// </summary>
    private SolutionName? GetCustomSolutionNamePlaceholdersOrNull(SolutionBuilderTemplateConfig templateConfig)
    {
        if (templateConfig is ITemplateConfigWithCustomPlaceholders customPlaceholdersConfig)
        {
            return customPlaceholdersConfig.CompanyAndProjectNamePlaceholder;
        }

        return null;
    }

    /// <summary>
    /// Each step is awaited before the next one starts, so an exception stops the remaining steps
    /// and propagates out of BuildAsync.
    /// </summary>
    private static async Task ExecuteStepsAsync(
        List<SolutionBuildPipelineStep> steps,
        SolutionBuildPipelineContext pipelineContext)
    {
        foreach (var step in steps)
        {
            await step.ExecuteAsync(pipelineContext);
        }
    }

    protected virtual TemplateRenderingContextCommonVariables CreateCommonVariables(SolutionBuilderContext context)
    {
        return new TemplateRenderingContextCommonVariables();
    }

    /// <summary>
    /// Versions are set first; the API key and license code stay null when no developer key is
    /// present.
    /// </summary>
    private async Task FillCommonVariablesAsync(SolutionBuilderContext context,
        TemplateRenderingContextCommonVariables commonVariables)
    {
        await SetCommonVersionsAsync(context, commonVariables);

        var developerApiKey = StudioModelHandler.DeveloperApiKey;
        commonVariables.AbpCommercialApiKey = developerApiKey?.ApiKey;
        commonVariables.AbpCommercialLicenseCode = developerApiKey?.LicenseCode;
    }

    protected virtual async Task SetCommonVersionsAsync(SolutionBuilderContext context,
        TemplateRenderingContextCommonVariables commonVariables)
    {
        // When extending an existing solution, each version comes from that solution's info. Every
        // field falls back to the same built-in default on its own when it is missing.
        if (context.TemplateConfig is ITemplateConfigWithTargetSolution configWithTargetSolution)
        {
            var solutionInfoLoader = context.ServiceProvider.GetRequiredService<SolutionInfoLoader>();
            var targetSolutionInfo = await solutionInfoLoader.LoadAsync(configWithTargetSolution.TargetSolutionPath);
            commonVariables.AbpFrameworkVersion = targetSolutionInfo.VersionInfo?.AbpFramework ?? "9.3.6";
            commonVariables.AbpCommercialVersion = targetSolutionInfo.VersionInfo?.AbpCommercial ?? "9.3.6";
            commonVariables.AbpStudioVersion = targetSolutionInfo.VersionInfo?.AbpStudio ?? "1.4.2";
            commonVariables.LeptonXVersion = targetSolutionInfo.VersionInfo?.LeptonX ?? "4.3.6";
            commonVariables.TargetDotnetFramework = targetSolutionInfo.VersionInfo?.TargetDotnetFramework ?? "net9.0";
        }
        else
        {
            commonVariables.TargetDotnetFramework = "net9.0";
            commonVariables.AbpFrameworkVersion = "9.3.6";
            commonVariables.AbpCommercialVersion = "9.3.6";
            commonVariables.AbpStudioVersion = "1.4.2";
            commonVariables.LeptonXVersion = "4.3.6";
        }

        // Set on both branches and not taken from the target solution.
        commonVariables.CreationTime = DateTimeOffset.UtcNow;
        commonVariables.DotnetDockerImageVersion = "9.0";

        // Records the product version of the running assembly, not the version of the target
        // solution.
        commonVariables.CreatedStudioVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
    }

    /// <summary>
    /// Fixed order: read the file entries, render the templates, rename, then write to the output
    /// folder. Each hook adds steps at its named point, so a step placed before SolutionRenameStep
    /// still sees the placeholder names.
    /// </summary>
    protected virtual Task AddStepsAsync(SolutionBuilderContext context, List<SolutionBuildPipelineStep> steps)
    {
        AddCustomStepsToTheBeginning(steps);
        
        AddCustomStepsBeforeFileEntryListRead(steps);
        steps.Add(new FileEntryListReadFromLocalDirectoryStep());
        AddCustomStepsAfterFileEntryListRead(steps);
        AddCustomStepsBeforeTemplateRendering(steps);
        steps.Add(new TemplateRenderingStep());
        AddCustomStepsAfterTemplateRendering(steps);
        AddCustomStepsBeforeSolutionRename(steps);
        steps.Add(new SolutionRenameStep());
        AddCustomStepsAfterSolutionRename(steps);
        AddCustomStepsBeforeFileEntryListWrite(steps);
        steps.Add(new FileEntryListWriteToOutputFolderStep());
        AddCustomStepsAfterFileEntryListWrite(steps);
        AddCustomStepsAfterSolutionCreation(steps);

        return Task.CompletedTask;
    }

    protected virtual void AddCustomStepsToTheBeginning(List<SolutionBuildPipelineStep> steps)
    {
    }

    protected virtual void AddCustomStepsBeforeFileEntryListRead(List<SolutionBuildPipelineStep> steps)
    {
    }

    protected virtual void AddCustomStepsAfterFileEntryListRead(List<SolutionBuildPipelineStep> steps)
    {
    }

    protected virtual void AddCustomStepsBeforeTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
    }

    protected virtual void AddCustomStepsAfterTemplateRendering(List<SolutionBuildPipelineStep> steps)
    {
    }

    protected virtual void AddCustomStepsBeforeSolutionRename(List<SolutionBuildPipelineStep> steps)
    {
    }

    protected virtual void AddCustomStepsAfterSolutionRename(List<SolutionBuildPipelineStep> steps)
    {
    }

    protected virtual void AddCustomStepsBeforeFileEntryListWrite(List<SolutionBuildPipelineStep> steps)
    {
    }

    protected virtual void AddCustomStepsAfterFileEntryListWrite(List<SolutionBuildPipelineStep> steps)
    {
    }
    
    protected virtual void AddCustomStepsAfterSolutionCreation(List<SolutionBuildPipelineStep> steps)
    {
    }

    /// <summary>
    /// Throws AbpAuthorizationException on the first disallowed option. MAUI Blazor, the LeptonX
    /// theme, MAUI or React Native mobile, and the public website are each refused for unpaid users
    /// or when the open-source template is chosen; Tiered uses its own license threshold.
    /// </summary>
    private static void TemplateConfigLicenseCheck(SolutionBuilderTemplateConfig config)
    {
        var useOpenSourceTemplate = config is ITemplateConfigWithProVersion { UseOpenSourceTemplate: true };

        // A paid user who chose the open-source template is told the template lacks the option.
        // Everyone else, including a paid user on the commercial template whom the tiered rule
        // refuses, is told a Team license is needed.
        var teamOrHigherNeededMessage =
            StudioModelHandler.IsPaidUser() && useOpenSourceTemplate ? "the open-source template doesn't support this option." : "requires a Team license or higher.";

        if (config is ITemplateConfigWithUiFramework { UiFramework: "maui-blazor" } &&
            (!StudioModelHandler.IsPaidUser() || useOpenSourceTemplate))
        {
            throw new AbpAuthorizationException(
                "MauiBlazor " + teamOrHigherNeededMessage
            );
        }
            
        if (config is ITemplateConfigWithThemeSelection { Theme: "leptonx" } &&
            (!StudioModelHandler.IsPaidUser() || useOpenSourceTemplate))
        {
            throw new AbpAuthorizationException(
                "LeptonX theme " + teamOrHigherNeededMessage
            );
        }
            
        if (config is ITemplateConfigWithMobileFramework mobileConfig)
        {
            if (mobileConfig.MobileFramework == "maui" &&
                (!StudioModelHandler.IsPaidUser() || useOpenSourceTemplate))
            {
                throw new AbpAuthorizationException(
                    "Mobile MAUI application " + teamOrHigherNeededMessage
                );
            }
                
            if (mobileConfig.MobileFramework == "react-native" &&
                (!StudioModelHandler.IsPaidUser() || useOpenSourceTemplate))
            {
                throw new AbpAuthorizationException(
                    "Mobile React Native application " + teamOrHigherNeededMessage
                );
            }
        }

        if (config is ITemplateConfigWithTieredOption tieredOption)
        {
            // Returns true whenever Tiered is off. Otherwise it needs the current license type to
            // be at least the given minimum and the commercial template to be in use.
            bool EnoughForTiered(StudioLicenseType licenseType)
            {
                return !tieredOption.Tiered || (StudioModelHandler.LicenseType >= licenseType && !useOpenSourceTemplate);
            }

            var minLicenseType = StudioModelHandler.GetTieredMinAcceptableLicenseType();
            // Old customers get a separate minimum license type for the tiered option.
            if (StudioModelHandler.IsOldCustomer())
            {
                minLicenseType = StudioModelHandler.GetTieredSupportOldOrganizationMinLicenseType();
            }

            if (tieredOption.Tiered && !EnoughForTiered(minLicenseType))
            {
                throw new AbpAuthorizationException(
                    "Tiered option " + teamOrHigherNeededMessage
                );
            }
        }

        if (config is ITemplateConfigWithPublicWebsite withPublicWebsite)
        {
            if (withPublicWebsite.PublicWebsite &&
                (!StudioModelHandler.IsPaidUser() || useOpenSourceTemplate))
            {
                throw new AbpAuthorizationException(
                    "Public website " + teamOrHigherNeededMessage
                );
            }
        }
    }
}
