/*
 * Template of a Blazor WebAssembly client's root module, on Autofac for WebAssembly and the
 * WebAssembly components module.
 */
using Volo.Abp.AspNetCore.Components.WebAssembly;
using Volo.Abp.Autofac.WebAssembly;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpAutofacWebAssemblyModule),
    typeof(AbpAspNetCoreComponentsWebAssemblyModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
