using Syteto.AgentController.Services.Logging.Interfaces;
using Serilog.Events;

namespace Syteto.AgentController.Services.Logging;

/// <summary>
/// Keeps no state: every member calls EnvironmentLoggerFactory.Default() at the time of use, so
/// levels set or reset here live in the factory, not in this object.
/// </summary>
public class EnvironmentLogLevelRuntimeController : ILogLevelRuntimeController
{
    /// <summary>
    /// Gets the configured environment log level.
    /// </summary>
    public LogEventLevel BaseLevel => EnvironmentLoggerFactory.Default().Level;

    /// <summary>
    /// Gets the current runtime log level value.
    /// </summary>
    public LogEventLevel CurrentLevel => EnvironmentLoggerFactory.Default().CurrentLevel;

    /// <summary>
    /// Sets the current application runtime log level.
    /// </summary>
    /// <param name="level">New runtime log level to set.</param>
    public void SetLevel(LogEventLevel level)
    {
        EnvironmentLoggerFactory.Default().SetRuntimeLevel(level);
    }

    /// <summary>
    /// Restores runtime log level to the configured environment level.
    /// </summary>
    public void ResetToBaseLevel()
    {
        EnvironmentLoggerFactory.Default().ResetRuntimeLevel();
    }
}
