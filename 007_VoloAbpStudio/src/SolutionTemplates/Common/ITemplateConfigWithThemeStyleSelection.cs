/*
 * Adds a theme style choice on top of theme selection, with a default style and a list of valid
 * styles.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithThemeStyleSelection : ITemplateConfigWithThemeSelection
{
    string ThemeStyle { get; set; }
    string GetDefaultThemeStyle();
    string[] GetValidThemeStyles();
}
