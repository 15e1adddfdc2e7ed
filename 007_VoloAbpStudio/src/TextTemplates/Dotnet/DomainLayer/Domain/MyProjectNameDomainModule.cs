/*
 * Template of a domain module built on AbpDddDomainModule.
 */
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

/// <summary>
/// The domain shared module is added as a dependency only when domain_shared_name is set.
/// </summary>
[DependsOn(
    typeof(AbpDddDomainModule){{~ if config.options.domain_shared_name }},
    typeof({{ config.options.domain_shared_name | string.replace "." "" }}Module){{ end }}
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
