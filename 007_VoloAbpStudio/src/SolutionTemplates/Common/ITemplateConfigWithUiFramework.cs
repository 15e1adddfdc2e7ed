/*
 * A config with one UI framework choice, its default and its valid options; it also inherits the
 * output folder and solution name contract.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithUiFramework : ITemplateConfigWithOutputFolderAndSolutionName
{
    string UiFramework { get; set; }

    string DefaultUiFramework { get; }

    string[] GetValidUiFrameworks();
}
