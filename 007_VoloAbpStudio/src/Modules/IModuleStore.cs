/*
 * Contract for getting a ModuleInfo by path and invalidating the entry for that path.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modules;

public interface IModuleStore
{
    Task<ModuleInfo> GetAsync(string path);

    Task InvalidateAsync(string path);
}
