/*
 * Template of a MongoDB module built on AbpMongoDbModule.
 */
using Volo.Abp.Modularity;
using Volo.Abp.MongoDB;

namespace MyCompanyName.MyProjectName;

[DependsOn(
    typeof(AbpMongoDbModule)
)]
public class {{ config.name | string.replace "." "" }}Module : AbpModule
{
}
