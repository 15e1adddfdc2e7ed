/*
 * Template of an HTTP API client module built on AbpHttpClientModule.
 */
using Volo.Abp.Http.Client;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpHttpClientModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
