using Serilog.Events;

namespace Syteto.AgentController.Services.Logging.Interfaces;

/// <summary>
/// BaseLevel is where ResetToBaseLevel returns to; CurrentLevel can differ from it after SetLevel
/// has changed the level.
/// </summary>
public interface ILogLevelRuntimeController
{
    /// <summary>
    /// Gets the configured environment log level.
    /// </summary>
    LogEventLevel BaseLevel { get; }

    /// <summary>
    /// Gets the current runtime log level value.
    /// </summary>
    LogEventLevel CurrentLevel { get; }

    /// <summary>
    /// Sets the current application runtime log level.
    /// </summary>
    /// <param name="level">New runtime log level to set.</param>
    void SetLevel(LogEventLevel level);

    /// <summary>
    /// Restores runtime log level to the configured environment level.
    /// </summary>
    void ResetToBaseLevel();
}
