/*
 * String identifiers for UI framework choices, collected in All, where NoUi selects a solution
 * without a user interface.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common.Types;

public static class UiFrameworkTypes
{
    public const string NoUi = "no-ui";
    public const string Mvc = "mvc";
    /// <summary>
    /// The WebAssembly option's identifier is just "blazor", so compare stored values against this
    /// constant, not the member name.
    /// </summary>
    public const string BlazorWasm = "blazor";
    public const string BlazorWebApp = "blazor-webapp";
    public const string BlazorServer = "blazor-server";
    public const string Angular = "angular";
    public const string MauiBlazor = "maui-blazor";

    public static readonly string[] All =
    {
        NoUi,
        Mvc,
        BlazorWasm,
        BlazorWebApp,
        BlazorServer,
        Angular,
        MauiBlazor
    };
}
