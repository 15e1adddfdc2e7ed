/*
 * Carries the inputs of one build: the template name to resolve, the template-specific
 * configuration, and the service provider from which the template's builder is resolved.
 */
using System;

namespace Volo.Abp.Studio.SolutionTemplates;

public class SolutionBuilderContext
{
    public string TemplateName { get; }

    public SolutionBuilderTemplateConfig TemplateConfig { get; }

    public IServiceProvider ServiceProvider { get; }

    public SolutionBuilderContext(
        IServiceProvider serviceProvider,
        string templateName, 
        SolutionBuilderTemplateConfig templateConfig)
    {
        ServiceProvider = serviceProvider;
        TemplateName = templateName;
        TemplateConfig = templateConfig;
    }
}
