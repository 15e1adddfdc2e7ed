/*
 * Template configuration mixin with progressive web app flags, inheriting UI framework, output
 * folder and solution name members.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithProgressiveWebApp : ITemplateConfigWithUiFramework,
    ITemplateConfigWithOutputFolderAndSolutionName
{
    bool ProgressiveWebApp { get; set; }
    bool RunProgressiveWebAppSupport { get; set; }
}
