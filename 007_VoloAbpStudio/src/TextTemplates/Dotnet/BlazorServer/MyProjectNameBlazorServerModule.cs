/*
 * Template of a Blazor Server UI module built on ABP's server components theming module.
 */
using Volo.Abp.AspNetCore.Components.Server.Theming;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpAspNetCoreComponentsServerThemingModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
