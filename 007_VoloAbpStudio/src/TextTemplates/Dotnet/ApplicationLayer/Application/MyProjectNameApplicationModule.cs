/*
 * Template of an application module built on AbpDddApplicationModule.
 */
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

/// <summary>
/// The comma sits inside the condition, so the contracts module is added only when
/// application_contracts_name is set, and the list stays valid without it.
/// </summary>
[DependsOn(
    typeof(AbpDddApplicationModule){{~ if config.options.application_contracts_name }},
    typeof({{ config.options.application_contracts_name | string.replace "." "" }}Module){{ end }}
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
