/*
 * Aspire option mixin extended with a relative path string to service defaults.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithTargetAspireProject : ITemplateConfigWithAspireOption
{
    string ServiceDefaultsRelativePath { get; set; }
}
