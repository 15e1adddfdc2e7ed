// Stands in for the framework's namespace Volo.Abp.Autofac: the module that callers add as a plug-in to
// get the Autofac container. The container here is always Autofac (see AbpApplication), so it adds nothing.
using Volo.Abp.Modularity;

namespace Volo.Abp.Autofac;

public class AbpAutofacModule : AbpModule
{
}
