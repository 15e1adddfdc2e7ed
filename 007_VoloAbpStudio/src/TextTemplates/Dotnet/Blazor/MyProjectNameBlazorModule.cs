/*
 * Template of a Blazor UI module built on ABP's components web theming module.
 */
using Volo.Abp.AspNetCore.Components.Web.Theming;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpAspNetCoreComponentsWebThemingModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
