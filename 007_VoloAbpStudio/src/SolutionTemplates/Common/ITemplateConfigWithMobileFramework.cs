/*
 * Template configuration mixin for the chosen mobile framework, a read-only default and the valid
 * choices.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithMobileFramework
{
    string MobileFramework { get; set; }
    string DefaultMobileFramework { get; }

    string[] GetValidMobileFrameworks();
}
