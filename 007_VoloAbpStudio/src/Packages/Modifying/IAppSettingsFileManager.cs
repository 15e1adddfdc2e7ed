/*
 * Contract for reading and writing settings in the file at a path: connection strings by name,
 * CORS urls and remote service base urls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Packages.Modifying;

public interface IAppSettingsFileManager
{
    /// <summary>
    /// replaceExisting defaults to false.
    /// </summary>
    Task SetConnectionStringAsync(string path, string name, string connectionString, bool replaceExisting = false);

    Task<string> GetConnectionStringAsync(string path, string name);

    Task<Dictionary<string, string>> GetConnectionStringsAsync(string path);

    Task AddCorsAsync(string path, string url);

    Task AddRemoteServiceAsync(string path, string serviceName, string baseUrl);
}
