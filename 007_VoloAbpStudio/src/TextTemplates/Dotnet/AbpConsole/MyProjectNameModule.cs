/*
 * Template of a console app's root module, which depends only on AbpAutofacModule.
 */
using Volo.Abp.Autofac;
using Volo.Abp.Modularity;

namespace {{ config.root_namespace }};

[DependsOn(typeof(AbpAutofacModule))]
public class {{ config.root_namespace }}Module : AbpModule
{
}
