/*
 * Reads an appsettings JSON document from a path and edits or reads one section: connection
 * strings, CORS origins or remote service base URLs. Each call loads the file afresh, so no state
 * carries between calls, and each edit writes the whole document back through the base class's
 * save method. The connection-string setter and the remote-service adder return without saving
 * when their entry already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.Studio.Json;

namespace Volo.Abp.Studio.Packages.Modifying;

public class AppSettingsFileManager : JsonFileManagerBase, ITransientDependency, IAppSettingsFileManager
{
    public async Task SetConnectionStringAsync(string path, string name, string connectionString, bool replaceExisting = false)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        Check.NotNullOrWhiteSpace(connectionString, nameof(connectionString));

        var appsettings = await GetJsonObjectAsync(path);

        var connectionStringProperty = appsettings.GetOrCreateProperty("ConnectionStrings");

        var existingPropertyValue = connectionStringProperty[name];
        if (existingPropertyValue != null)
        {
            // Without replaceExisting, an existing entry keeps its value and the file is not
            // rewritten.
            if (!replaceExisting)
            {
                return;
            }

            // The string converts implicitly to a JSON value and overwrites the entry in place.
            connectionStringProperty[name] = connectionString;
        }
        else
        {
            connectionStringProperty.Add(name, new JValue(connectionString));
        }

        await SaveJsonObjectAsync(path, appsettings);
    }

    public async Task<string> GetConnectionStringAsync(string path, string name)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        var appsettings = await GetJsonObjectAsync(path);

        // A missing section gives an empty string, as does a missing name through the fallback
        // below, so callers never receive null.
        if (appsettings[ "ConnectionStrings"] == null)
        {
            return string.Empty;
        }

        return appsettings[ "ConnectionStrings"].As<JObject>()[name]?.ToString() ?? string.Empty;
    }

    public async Task<Dictionary<string, string>> GetConnectionStringsAsync(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        // Stays empty and is returned as-is when the file has no connection string section.
        var connectionStrings = new Dictionary<string, string>();

        var appsettings = await GetJsonObjectAsync(path);
        if (appsettings[ "ConnectionStrings"] == null)
        {
            return connectionStrings;
        }

        foreach (var connectionStringProperty in appsettings[ "ConnectionStrings"].As<JObject>().Properties())
        {
            connectionStrings.Add(connectionStringProperty.Name, connectionStringProperty.Value.ToString());
        }

        return connectionStrings;
    }

    public async Task AddCorsAsync(string path, string url)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));
        Check.NotNullOrWhiteSpace(url, nameof(url));

        var appsettings = await GetJsonObjectAsync(path);

        var appProperty = appsettings.GetOrCreateProperty("App");

        if (appProperty[ "CorsOrigins"] != null)
        {
            var origins = appProperty[ "CorsOrigins"].ToString().Split(",", System.StringSplitOptions.RemoveEmptyEntries).ToList();
            origins.Add(url);
            appProperty[ "CorsOrigins"] = string.Join(",", origins);
        }
        else
        {
            // The first origin is stored alone, with no comma.
            appProperty.Add("CorsOrigins", new JValue(url));
        }

        await SaveJsonObjectAsync(path, appsettings);
    }

    public async Task AddRemoteServiceAsync(string path, string serviceName, string baseUrl)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));
        Check.NotNullOrWhiteSpace(serviceName, nameof(serviceName));
        Check.NotNullOrWhiteSpace(baseUrl, nameof(baseUrl));

        // Any other path is taken as a file inside a project, and that file's directory and its
        // subfolders are searched. For example, "src/App/App.csproj" searches "src/App", and the
        // first match is used.
        if (!path.EndsWith("appsettings.json", StringComparison.OrdinalIgnoreCase))
        {
            var projectDirectory = Path.GetDirectoryName(path);
            path = FileSystem.Directory.GetFiles(projectDirectory, "appsettings.json", SearchOption.AllDirectories)
                       .FirstOrDefault() ?? string.Empty;

            // If no appsettings.json is found, the call does nothing.
            if (path.IsNullOrEmpty())
            {
                return;
            }
        }

        var appsettings = await GetJsonObjectAsync(path);

        var remoteServicesProperty = appsettings.GetOrCreateProperty("RemoteServices");

        // An existing service entry is left untouched, even if its BaseUrl differs from baseUrl.
        if (remoteServicesProperty[serviceName] != null)
        {
            return;
        }

        var service = remoteServicesProperty.GetOrCreateProperty(serviceName);
        service["BaseUrl"] = baseUrl;

        await SaveJsonObjectAsync(path, appsettings);
    }
}
