/*
 * Holds the state that the pipeline steps share while one template is built. It exposes the
 * builder context's config, template name and services. It also carries the mutable file list and
 * a Scriban context whose global script object already holds the config under "config". Finally it
 * records the company and project placeholder name that renaming looks for, which defaults to
 * MyCompanyName.MyProjectName.
 */
using System;
using System.Globalization;
using Scriban;
using Scriban.Runtime;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.ProjectBuilding.Files;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class SolutionBuildPipelineContext
{
    public SolutionBuilderContext BuilderContext { get; }
    public SolutionBuilderTemplateConfig TemplateConfig => BuilderContext.TemplateConfig;
    public string TemplateName => BuilderContext.TemplateName;
    public IServiceProvider ServiceProvider => BuilderContext.ServiceProvider;
    public string ExtensionName { get; }

    /// <summary>
    /// Null until some step assigns it, so steps that read Files must come after one that sets it.
    /// </summary>
    public FileEntryList Files { get; set; } = null!;

    public TemplateContext ScribanTemplateContext { get; }
    /// <summary>
    /// Pushed as the global scope in the constructor, so any key added here later, such as
    /// "common", is visible to templates rendered with ScribanTemplateContext.
    /// </summary>
    public ScriptObject MainScribanScriptObject { get; }

    public SolutionName PlaceholderSolutionName { get; set; }
    
    public SolutionBuildPipelineContext(SolutionBuilderContext builderContext, string extensionName,
        SolutionName? placeholderSolutionName = null)
    {
        BuilderContext = builderContext;
        ExtensionName = extensionName;

        ScribanTemplateContext = new TemplateContext();
        MainScribanScriptObject = new ScriptObject();
        MainScribanScriptObject["config"] = TemplateConfig;

        ScribanTemplateContext.PushGlobal(MainScribanScriptObject);
        // With the invariant culture, numbers and dates render the same way whatever the machine's
        // culture is.
        ScribanTemplateContext.PushCulture(CultureInfo.InvariantCulture);

        PlaceholderSolutionName = placeholderSolutionName ??
                                  SolutionName.Parse("MyCompanyName." + "MyProjectName");
    }
}
