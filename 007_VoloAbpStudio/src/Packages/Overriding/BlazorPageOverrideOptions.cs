/*
 * Carries a single option flag for Blazor page overrides, false unless set.
 */
namespace Volo.Abp.Studio.Packages.Overriding;

public class BlazorPageOverrideOptions
{
    public bool OverrideComponent { get; set; } = false;
}
