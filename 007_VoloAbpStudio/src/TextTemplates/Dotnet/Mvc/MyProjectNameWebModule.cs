/*
 * Template of an MVC UI module built on ABP's shared theme module.
 */
using Volo.Abp.AspNetCore.Mvc.UI.Theme.Shared;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpAspNetCoreMvcUiThemeSharedModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
