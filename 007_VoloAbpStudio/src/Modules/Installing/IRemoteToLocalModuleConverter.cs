/*
 * Transient-registered contract that converts a MasterModuleInfo in a target module within a
 * solution path, using ReplaceWithSourceCodeOptions looked up by string key.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modules.Installing;

public interface IRemoteToLocalModuleConverter : ITransientDependency
{
    Task ConvertAsync(
        string solutionPath,
        string targetModulePath,
        MasterModuleInfo module,
        IReadOnlyDictionary<string, ReplaceWithSourceCodeOptions> options);
}
