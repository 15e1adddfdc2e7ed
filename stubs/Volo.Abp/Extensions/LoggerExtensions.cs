// Stands in for the framework's logger extension methods (kept in namespace Microsoft.Extensions.Logging).
using Volo.Abp;

namespace Microsoft.Extensions.Logging;

public static class AbpLoggerExtensions
{
    /// <summary>Logs the exception at its own level (BusinessException.LogLevel) or as an error.</summary>
    public static void LogException(this ILogger logger, Exception ex, LogLevel? level = null)
    {
        var logLevel = level ?? (ex as BusinessException)?.LogLevel ?? LogLevel.Error;
        logger.Log(logLevel, ex, ex.Message);
    }
}
