namespace Volo.Abp.Studio.Localization;

/// <summary>The localization resource of the studio's texts (IStringLocalizer&lt;AbpStudioResource&gt;).</summary>
public class AbpStudioResource
{
}
