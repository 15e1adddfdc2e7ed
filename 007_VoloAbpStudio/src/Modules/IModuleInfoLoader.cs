/*
 * Contract for producing a ModuleInfo either from a path or from supplied content alongside a
 * path.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modules;

public interface IModuleInfoLoader
{
    Task<ModuleInfo> LoadAsync(string path);
    Task<ModuleInfo> LoadFromContentAsync(string path, string content);
}
