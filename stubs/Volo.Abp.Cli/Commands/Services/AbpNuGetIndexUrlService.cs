// Stands in for the command-line host's NuGet index address service (namespace
// Volo.Abp.Cli.Commands.Services). 006 only takes it as a dependency; no member is called.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands.Services;

public class AbpNuGetIndexUrlService : ITransientDependency
{
}
