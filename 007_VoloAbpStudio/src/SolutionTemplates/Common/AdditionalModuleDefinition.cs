/*
 * Holds an additional module's name, the template it is built from and that template's
 * configuration, all set by the constructor and writable afterward.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public class AdditionalModuleDefinition
{
    public AdditionalModuleDefinition(
        string name,
        string templateName, 
        SolutionBuilderTemplateConfig templateConfig)
    {
        Name = name;
        TemplateName = templateName;
        TemplateConfig = templateConfig;
    }

    public string Name { get; set; }
    public string TemplateName { get; set; }
    public SolutionBuilderTemplateConfig TemplateConfig { get; set; }
}
