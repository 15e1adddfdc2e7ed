/*
 * Base template configuration mixin with output folder and SolutionName, inherited by several
 * other mixins here.
 */
using Volo.Abp.Cli.ProjectBuilding;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithOutputFolderAndSolutionName
{
    public string OutputFolder { get; set; }

    public SolutionName SolutionName { get; set; }
}
