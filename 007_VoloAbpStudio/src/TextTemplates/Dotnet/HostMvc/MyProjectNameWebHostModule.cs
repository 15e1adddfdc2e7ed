/*
 * Template of an MVC web host's root module, on Autofac and the MVC UI module; its pipeline runs
 * routing, then the configured endpoints.
 */
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc.UI;
using Volo.Abp.Autofac;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpAutofacModule),
    typeof(AbpAspNetCoreMvcUiModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        var app = context.GetApplicationBuilder();
        app.UseRouting();
        app.UseConfiguredEndpoints();
    }
}
