/*
 * Reads the newest published version from UpdateUrl, a local file, a folder or an HTTP address,
 * and compares it with this assembly's version. It returns a Spanish notice when the published one
 * is newer, an empty string when nothing is configured or nothing is newer, and an error text when
 * any step throws, after logging it.
 */
using DalbeVel.Interfaces;

namespace DalbeVel.Services
{
    /// <summary>
    /// Compares the running version with the one published at the "UpdateUrl" setting: an http(s)
    /// address, a file URL or a path whose text is the newest version number (for a folder, its
    /// version.txt).
    /// </summary>
    public class UpdateApp : IUpdateApp
    {
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly ILogger<UpdateApp> _logger;
        private readonly IConfiguration _configuration;

        public UpdateApp(ILogger<UpdateApp> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        public async Task<string> CheckUpdate()
        {
            string location = _configuration["UpdateUrl"] ?? "";
            try
            {
                if (location == "")
                    return "";

                // Text without a scheme is taken as a path and made absolute, so a relative path
                // resolves against the current directory and yields a file URI.
                var uri = location.Contains("://") ? new Uri(location) : new Uri(Path.GetFullPath(location));
                string published;
                if (uri.IsFile)
                {
                    string file = Directory.Exists(uri.LocalPath) ? Path.Combine(uri.LocalPath, "version.txt") : uri.LocalPath;
                    published = await File.ReadAllTextAsync(file);
                }
                else
                {
                    published = await _httpClient.GetStringAsync(uri);
                }

                var newest = Version.Parse(published.Trim());
                var running = typeof(UpdateApp).Assembly.GetName().Version ?? new Version(0, 0);

                return newest > running ? $"Actualizando a version {newest}" : "";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CheckUpdate - {location} {ex}", location, ex.Message);

                return $"Error al revisar actualizaciones: {ex.Message}";
            }
        }
    }
}
