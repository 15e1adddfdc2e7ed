/*
 * Template of an HTTP API layer module built on AbpAspNetCoreMvcModule.
 */
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpAspNetCoreMvcModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
