/*
 * Template of an application contracts module; its class name is config.name with the dots
 * removed, so Acme.Blog gives AcmeBlogModule.
 */
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpDddApplicationContractsModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
