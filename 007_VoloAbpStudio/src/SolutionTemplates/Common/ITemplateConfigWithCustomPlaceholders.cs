/*
 * Template configuration mixin adding a read-only SolutionName placeholder for company and project
 * names, plus output folder and solution name.
 */
using Volo.Abp.Cli.ProjectBuilding;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithCustomPlaceholders : ITemplateConfigWithOutputFolderAndSolutionName
{
    SolutionName CompanyAndProjectNamePlaceholder { get; }
}
