using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace Syteto.AgentController;

/// <summary>
/// Locally-instantiable replicas of the Serilog and MS ILoggerFactory's for use in
/// non-DI enabled constructors.
/// </summary>
public interface ILoggerFactory
{
    /// <summary>
    /// Create an ILogger with the provided LogLevel
    /// </summary>
    /// <param name="logLevel">The LogLevel of the logger</param>
    /// <returns>The configured ILogger</returns>
    Microsoft.Extensions.Logging.ILogger ForMicrosoft(LogEventLevel logLevel);
    /// <inheritdoc cref="ForMicrosoft"/>
    Serilog.ILogger ForSerilog(LogEventLevel logLevel);
}
