/*
 * Template of a domain shared module whose only dependency is AbpDddDomainSharedModule.
 */
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpDddDomainSharedModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
