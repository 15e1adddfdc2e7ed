/*
 * Scriban template of an empty ABP module class for a class library, named from
 * config.library_name.
 */
using Volo.Abp.Modularity;

namespace MyCompanyName.MyProjectName;

public class {{ config.library_name }}Module : AbpModule
{
}
