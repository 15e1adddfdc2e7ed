/*
 * Template configuration mixin adding a RunInstallLibs flag to output folder and solution name.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithInstallLibsOption : ITemplateConfigWithOutputFolderAndSolutionName
{
    bool RunInstallLibs { get; set; }
}
