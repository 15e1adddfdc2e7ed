/*
 * Contract for entries added as a name and a path, read back as strings singly by name, as a list,
 * or as a name-keyed dictionary, and deleted by name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modules.Remote;

public interface IRemoteModuleSourceFileManager
{
    Task AddAsync(string name, string path);
    Task<string> GetAsync(string name);
    Task<List<string>> GetAllAsync();
    Task<Dictionary<string, string>> GetAllWithNamesAsync();
    Task DeleteAsync(string name);
}
