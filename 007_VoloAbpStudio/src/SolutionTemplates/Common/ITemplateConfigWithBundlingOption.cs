/*
 * Template configuration mixin adding a RunBundling flag to UI framework, output folder and
 * solution name members.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithBundlingOption : ITemplateConfigWithUiFramework,
    ITemplateConfigWithOutputFolderAndSolutionName
{
    bool RunBundling { get; set; }
}
