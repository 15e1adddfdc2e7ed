using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Syteto.AgentController.Business.Services.Storage.Interfaces;

namespace Syteto.AgentController.Services.Storage;

/// <summary>
/// Reads each value from the file named after its key in the local store (setting Storage:Path,
/// relative to the content root), else from the setting Storage:Values:{key}. Read on every call,
/// so values written while the service runs take effect at once.
/// </summary>
public class LocalValueStorage : IValueStorage
{
    private readonly IConfiguration configuration;
    private readonly string path;

    public LocalValueStorage(IConfiguration configuration, IHostEnvironment environment)
    {
        this.configuration = configuration;
        this.path = Path.Combine(environment.ContentRootPath, configuration["Storage:Path"] ?? "data");
    }

    public string GetSensitiveValue(string key)
    {
        var file = Path.Combine(this.path, key);
        return File.Exists(file) ? File.ReadAllText(file).Trim() : this.configuration[$"Storage:Values:{key}"] ?? string.Empty;
    }
}
