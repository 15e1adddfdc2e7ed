/*
 * Extends theme selection with a menu placement setting, which has its own default and its own
 * list of allowed values.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithThemeMenuPlacementSelection : ITemplateConfigWithThemeSelection
{
    string ThemeMenuPlacement { get; set; }

    string GetDefaultThemeMenuPlacement();

    string[] GetValidThemeMenuPlacements();
}
