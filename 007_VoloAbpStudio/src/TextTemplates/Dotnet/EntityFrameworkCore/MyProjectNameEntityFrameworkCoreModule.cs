/*
 * Template of an EF Core module built on AbpEntityFrameworkCoreModule.
 */
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

/// <summary>
/// When ef_core_module_name is set, this module is written as package name, a dot, then module
/// name, with no dots removed.
/// </summary>
[DependsOn(
    typeof(AbpEntityFrameworkCoreModule){{~ if config.options.ef_core_module_name }},
    typeof({{ config.options.ef_core_package_name }}.{{ config.options.ef_core_module_name }}){{ end }}
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
