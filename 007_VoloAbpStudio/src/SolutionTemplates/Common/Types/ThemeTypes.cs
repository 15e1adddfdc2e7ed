/*
 * String identifiers for the selectable UI themes; All keeps LeptonX and LeptonX Lite as separate
 * entries.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common.Types;

public static class ThemeTypes
{
    public const string Basic = "basic";
    public const string Lepton = "lepton";
    public const string LeptonX = "leptonx";
    public const string LeptonXLite = "leptonx-lite";

    public static readonly string[] All =
    {
        Basic,
        Lepton,
        LeptonX,
        LeptonXLite
    };
}
