/*
 * Declares transient initialization of a solution in a directory, with an optional name.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Initializer;

public interface ISolutionInitializer : ITransientDependency
{
    Task InitializeAsync(string directoryPath, string? solutionName = null);
}
