using Syteto.AgentController.Business.Services.DebugMode.Interfaces;
using Syteto.AgentController.Services.Logging.Interfaces;
using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace Syteto.AgentController.Services.DebugMode;

/// <summary>
/// Process-level utility for temporarily increasing runtime log verbosity.
/// </summary>
public sealed class DebugModeController : IDebugModeController, IDisposable
{
    /// <summary>
    /// One lock guards the token source, IsDebugModeEnabled and _disposed for both callers and the
    /// background timer task.
    /// </summary>
    private readonly object _sync;

    private CancellationTokenSource? _debugModeCancellationTokenSource;
    private ILogLevelRuntimeController _logLevelRuntimeController;
    private ILogger<DebugModeController> _logger;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="DebugModeController"/> class.
    /// </summary>
    /// <param name="logLevelRuntimeController">Runtime log-level controller abstraction.</param>
    /// <param name="logger">Logger used for debug mode lifecycle messages.</param>
    public DebugModeController(ILogLevelRuntimeController logLevelRuntimeController, ILogger<DebugModeController> logger)
    {
        _logLevelRuntimeController = logLevelRuntimeController;
        _logger = logger;
        _sync = new object();
    }

    /// <summary>
    /// Gets a value indicating whether debug mode is currently active.
    /// </summary>
    public bool IsDebugModeEnabled { get; private set; }

    /// <summary>
    /// Enables debug mode and schedules automatic restore of the base log level.
    /// </summary>
    /// <param name="interval">Duration that the debug mode should remain active.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="interval"/> is less than or equal to zero.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when this instance has been disposed.</exception>
    public void EnableDebugFor(TimeSpan interval)
    {
        // Checked before the lock, so a bad interval throws this even after Dispose.
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval), interval, "Debug mode interval should be > 0s.");
        }

        // Copied inside the lock because another call may replace the source once the lock is
        // released.
        CancellationToken token;
        lock (_sync)
        {
            ThrowIfDisposed();

            // A repeated call cancels the pending timer and starts a fresh period, so the new
            // interval replaces the time left rather than adding to it.
            _debugModeCancellationTokenSource?.Cancel();
            _debugModeCancellationTokenSource?.Dispose();

            _debugModeCancellationTokenSource = new CancellationTokenSource();
            token = _debugModeCancellationTokenSource.Token;

            _logLevelRuntimeController.SetLevel(LogEventLevel.Debug);
            IsDebugModeEnabled = true;
            // Rounded for the message only: 90.4s logs 90, 0.4s logs 0.
            LogDebugModeEnabled(_logger, (int)Math.Round(interval.TotalSeconds), null);
        }

        // Not awaited, so this returns at once and the reset runs after the delay ends.
        DisableDebugModeAtIntervalEnd(interval, token);
    }

    private async Task DisableDebugModeAtIntervalEnd(TimeSpan interval, CancellationToken token)
    {
        try
        {
            await Task.Delay(interval, token);
        }
        catch (TaskCanceledException)
        {
            // Cancelled by a newer enable or by Dispose, which now decides the level.
            return;
        }

        lock (_sync)
        {
            // The delay may finish just as a newer call swaps the source; this check stops a stale
            // timer from ending the newer period.
            if (_disposed || !IsCurrentToken(token))
            {
                return;
            }

            _logLevelRuntimeController.ResetToBaseLevel();
            IsDebugModeEnabled = false;
            LogDebugModeDisabled(_logger, _logLevelRuntimeController.BaseLevel.ToString(), null);

            _debugModeCancellationTokenSource?.Dispose();
            _debugModeCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Releases controller resources and restores base log level when debug mode is active.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Set before cancelling so a timer task waiting on the lock sees it and returns.
            _disposed = true;
            _debugModeCancellationTokenSource?.Cancel();
            _debugModeCancellationTokenSource?.Dispose();
            _debugModeCancellationTokenSource = null;

            // Resets only when debug mode is on, so a level set elsewhere is left as it is.
            if (IsDebugModeEnabled)
            {
                _logLevelRuntimeController.ResetToBaseLevel();
                IsDebugModeEnabled = false;
                LogDebugModeDisabled(_logger, _logLevelRuntimeController.BaseLevel.ToString(), null);
            }
        }
    }

    private bool IsCurrentToken(CancellationToken token)
    {
        return _debugModeCancellationTokenSource is not null && _debugModeCancellationTokenSource.Token.Equals(token);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private static readonly Action<ILogger, int, Exception?> LogDebugModeEnabled =
        LoggerMessage.Define<int>(
            LogLevel.Information,
            new EventId(3001),
            "Debug mode enabled for {DurationSeconds}s.");

    private static readonly Action<ILogger, string, Exception?> LogDebugModeDisabled =
        LoggerMessage.Define<string>(
            LogLevel.Information,
            new EventId(3002),
            "Debug mode disabled; log level reset to {BaseLevel}.");
}
