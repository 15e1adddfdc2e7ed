/*
 * Contract, registered as transient through ABP's ITransientDependency, that converts a target
 * module's references for the given reference modules.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Modules.Installing;

public interface IModulePackageReferenceConverter : ITransientDependency
{
    /// <summary>
    /// params lets callers pass any number of reference module strings, including none.
    /// </summary>
    Task ConvertAsync(
        string targetModulePath,
        params string[] referenceModules);
}
