/*
 * Defines the two menu placement values as string constants, and All holds both, Side first.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common.Types;

public static class LeptonXThemeMenuPlacementTypes
{
    public const string Side = "side";
    public const string Top = "top";
    
    public static readonly string[] All = 
    [
        Side,
        Top
    ];
}
