/*
 * Declares a transient service that upgrades a solution described by a context.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modifying.Upgrading;

public interface ISolutionUpgrader : ITransientDependency
{
    Task UpgradeAsync(SolutionUpgradeContext context);
}
