/*
 * Transient-registered contract that answers with a bool for a module name and version pair.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modules.Installing;

public interface ISourceCodeAccessChecker : ITransientDependency
{
    Task<bool> CheckAsync(string moduleName, string version);
}
