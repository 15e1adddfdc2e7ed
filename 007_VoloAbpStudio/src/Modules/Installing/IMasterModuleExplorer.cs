/*
 * Contract that finds a MasterModuleInfo for a named reference module relative to a target module
 * path.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modules.Installing;

public interface IMasterModuleExplorer
{
    Task<MasterModuleInfo> FindAsync(string targetModulePath, string referenceModuleName);
}
