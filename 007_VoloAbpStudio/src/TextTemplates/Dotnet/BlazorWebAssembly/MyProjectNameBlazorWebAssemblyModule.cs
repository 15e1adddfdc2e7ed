/*
 * Template of a Blazor WebAssembly UI module built on ABP's WebAssembly components theming module.
 */
using Volo.Abp.AspNetCore.Components.WebAssembly.Theming;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpAspNetCoreComponentsWebAssemblyThemingModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
