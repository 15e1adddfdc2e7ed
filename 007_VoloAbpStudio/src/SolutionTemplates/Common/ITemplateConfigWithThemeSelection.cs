/*
 * Base contract for template configs that hold a chosen theme along with its default and allowed
 * themes.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithThemeSelection
{
    string Theme { get; set; }

    string GetDefaultTheme();

    string[] GetValidThemes();
}
