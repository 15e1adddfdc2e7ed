/*
 * Declares transient initialization of a module at a path; skipExisting defaults to false.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Initializer;

public interface IModuleInitializer : ITransientDependency
{
    Task InitializeAsync(string modulePath, bool skipExisting = false);
}
