/*
 * Read-only contract over RemoteModule entries: list them, test existence by name, and fetch one
 * by name through GetAsync or FindAsync.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modules.Remote;

public interface IRemoteModuleStore
{
    Task<List<RemoteModule>> GetListAsync();
    Task<bool> ExistsAsync(string name);
    Task<RemoteModule> GetAsync(string name);
    Task<RemoteModule> FindAsync(string name);
}
