/*
 * String identifiers for the LeptonX theme styles, including system, with All listing each one in
 * declaration order.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common.Types;

public static class LeptonXThemeStyleTypes
{
    public const string System = "system";
    public const string Dim = "dim";
    public const string Light = "light";
    public const string Dark = "dark";
    
    public static readonly string[] All =
    {
        System,
        Dim,
        Light,
        Dark
    };
}
