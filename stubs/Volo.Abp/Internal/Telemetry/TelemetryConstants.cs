// Stands in for the framework's namespaces Volo.Abp.Internal.Telemetry.Constants and .Constants.Enums.
namespace Volo.Abp.Internal.Telemetry.Constants
{
    public static class TelemetryPaths
    {
        /// <summary>Where recorded activities would be kept; the null telemetry service writes nothing there.</summary>
        public static string ActivityStorage => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".abp", "telemetry", "activities.json");
    }
}

namespace Volo.Abp.Internal.Telemetry.Constants.Enums
{
    public enum SessionType
    {
        AbpStudio,
        AbpCli
    }
}
