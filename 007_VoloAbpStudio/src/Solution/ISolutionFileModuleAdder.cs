/*
 * Contract that adds a named module with its folder to a target module.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Solution;

public interface ISolutionFileModuleAdder
{
    Task AddAsync(string targetModule, string moduleName, string moduleFolder);
}
