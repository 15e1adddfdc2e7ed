namespace Syteto.AgentController.Business.Services.DebugMode.Interfaces;

public interface IDebugModeController
{
    bool IsDebugModeEnabled { get; }

    /// <summary>
    /// Raises the log level to Debug for <paramref name="interval"/>, then restores the base level.
    /// </summary>
    void EnableDebugFor(TimeSpan interval);
}
