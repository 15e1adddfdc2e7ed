using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;

namespace Syteto.AgentController.Services.Logging;

/// <summary>
/// Makes the program's loggers, writing to the console. The base level comes from the environment
/// variable AGENT_CONTROLLER_LOG_LEVEL (Information when unset or unknown); a runtime level, once
/// set, overrides the level of every logger made here until it is reset.
/// </summary>
public sealed class EnvironmentLoggerFactory : ILoggerFactory
{
    private static readonly Lazy<EnvironmentLoggerFactory> DefaultFactory =
        new(() => new EnvironmentLoggerFactory(Environment.GetEnvironmentVariable("AGENT_CONTROLLER_LOG_LEVEL")));

    private readonly object sync = new();
    private readonly List<(LoggingLevelSwitch Switch, LogEventLevel Level)> switches = new();
    private LogEventLevel? runtimeLevel;

    private EnvironmentLoggerFactory(string? level)
    {
        this.Level = Enum.TryParse<LogEventLevel>(level, true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : LogEventLevel.Information;
    }

    public static EnvironmentLoggerFactory Default() => DefaultFactory.Value;

    /// <summary>
    /// The base level read from the environment.
    /// </summary>
    public LogEventLevel Level { get; }

    public LogEventLevel CurrentLevel => this.runtimeLevel ?? this.Level;

    public void SetRuntimeLevel(LogEventLevel level)
    {
        lock (this.sync)
        {
            this.runtimeLevel = level;
            this.switches.ForEach(entry => entry.Switch.MinimumLevel = level);
        }
    }

    public void ResetRuntimeLevel()
    {
        lock (this.sync)
        {
            this.runtimeLevel = null;
            this.switches.ForEach(entry => entry.Switch.MinimumLevel = entry.Level);
        }
    }

    public Serilog.ILogger ForSerilog(LogEventLevel logLevel)
    {
        lock (this.sync)
        {
            var levelSwitch = new LoggingLevelSwitch(this.runtimeLevel ?? logLevel);
            this.switches.Add((levelSwitch, logLevel));
            return new LoggerConfiguration().MinimumLevel.ControlledBy(levelSwitch).WriteTo.Console().CreateLogger();
        }
    }

    public Microsoft.Extensions.Logging.ILogger ForMicrosoft(LogEventLevel logLevel)
    {
        return new SerilogLoggerProvider(this.ForSerilog(logLevel), true).CreateLogger(typeof(EnvironmentLoggerFactory).Namespace!);
    }
}
