/*
 * String identifiers for mobile framework choices, where None means no mobile app, collected in
 * All.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common.Types;

public static class MobileFrameworkTypes
{
    public const string None = "none";
    public const string ReactNative = "react-native";
    public const string Maui = "maui";

    public static readonly string[] All =
    {
        None,
        ReactNative,
        Maui
    };
}
