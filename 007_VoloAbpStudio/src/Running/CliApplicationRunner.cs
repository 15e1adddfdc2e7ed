/*
 * Runs an application from a run profile by launching its configured start command through
 * PowerShell, and optionally a stop command to end it. SetApplicationInfo reads the command
 * settings and resolves the working directory against the profile's folder. The constructor calls
 * it, so a missing start command makes construction throw. Without a stop command, the start
 * command is treated as the long-running application: its output is streamed to the run log and
 * its exit drives the runner state. With a stop command, the start command is run to completion
 * and a later stop run ends the application.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.Buffered;
using CliWrap.EventStream;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using System.Threading;
using Volo.Abp.Studio.NetworkInformation;
using Volo.Abp.Studio.RunProfiles;
using Volo.Abp.Studio.Utils;

namespace Volo.Abp.Studio.Running;

public class CliApplicationRunner : ApplicationRunner
{
    /// <summary>
    /// Keys that SetApplicationInfo looks up in the run profile's application info.
    /// </summary>
    public static class Parameters
    {
        public const string WorkingDirectory = "workingDirectory";
        public const string StartCommand = "startCommand";
        public const string StartCommandArgs = "startCommandArgs";
        public const string StopCommand = "stopCommand";
        public const string StopCommandArgs = "stopCommandArgs";
    }

    public const string Type = "cli";

    public string WorkingDirectory { get; private set; }
    public string StartCommand { get; private set; }
    public string StartCommandArgs { get; private set; }
    public string StopCommand { get; private set; }
    public string StopCommandArgs { get; private set; }
    
    /// <summary>
    /// Cancels the running start command. Each start replaces it, and each stop cancels it and sets
    /// it to null, so every start gets a fresh token.
    /// </summary>
    private CancellationTokenSource _runCancellationTokenSource = new ();

    public CliApplicationRunner(
        RunnableApplicationInfo applicationInfo,
        ILogger logger,
        NetworkManager networkManager,
        IHttpClientFactory httpClientFactory)
        : base(
            applicationInfo,
            logger,
            networkManager,
            httpClientFactory)
    {
        SetApplicationInfo(applicationInfo);
    }

    protected override async Task StartApplicationAsync(bool watch = false, bool skipBuild = false, bool skipRestore = false)
    {
        _runCancellationTokenSource = new CancellationTokenSource();
        
        // The start command and its arguments are joined into one PowerShell -Command string.
        // Validation is off, so a nonzero exit code does not throw inside CliWrap and is handled
        // by the methods below.
        var command = CliWrap.Cli.Wrap("pwsh")
            .WithArguments("-Command \"" + StartCommand + " " + StartCommandArgs)
            .WithWorkingDirectory(WorkingDirectory)
            .WithEnvironmentVariables(EnvironmentVariables)
            .WithValidation(CommandResultValidation.None);

        // Without a stop command, the launched process is the application and is observed for its
        // lifetime. With one, the start command is expected to finish once it has set the
        // application going.
        if (StopCommand.IsNullOrWhiteSpace())
        {
            await StartAndObserveAsync(command);
        }
        else
        {
            await StartAndWaitForReadyAsync(command);
        }
    }

    /// <summary>
    /// Waits for the whole start command to finish with its output buffered, then reports the exit
    /// code, stderr and stdout to both the run log and the logger. For example, exit code 1 logs "…
    /// exited with code: 1" and then throws with stderr as the detail.
    /// </summary>
    private async Task StartAndWaitForReadyAsync(Command command)
    {
        var commandResult = await command.ExecuteBufferedAsync(_runCancellationTokenSource.Token);
        var msg = $"{StartCommand} exited with code: {commandResult.ExitCode}";
        OnLogReceived(msg, LogLevel.Information);
        Logger.LogInformation(msg);

        if (!commandResult.StandardError.IsNullOrWhiteSpace())
        {
            // Stderr reaches the run log at Information level but the logger at Error level.
            OnLogReceived(commandResult.StandardError, LogLevel.Information);
            Logger.LogError(commandResult.StandardError);
        }

        if (!commandResult.StandardOutput.IsNullOrWhiteSpace())
        {
            OnLogReceived(commandResult.StandardOutput, LogLevel.Information);
            Logger.LogInformation(commandResult.StandardOutput);
        }

        if (commandResult.ExitCode != 0)
        {
            throw new AbpStudioException("AbpStudio:CliApplicationStartFailed", commandResult.StandardError)
                .WithData("Command", StartCommand);
        }
    }

    /// <summary>
    /// Subscribes to the command's event stream and returns once the process has started, not when
    /// it exits. Output then keeps arriving in the background.
    /// </summary>
    private async Task StartAndObserveAsync(Command command)
    {
        // RunContinuationsAsynchronously stops the awaiting caller from resuming inline on the
        // event-stream thread when the result is set.
        var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var observeTask = command
            .Observe(Encoding.Default, Encoding.Default, default, _runCancellationTokenSource.Token)
            .ForEachAsync(cmdEvent =>
            {
                switch (cmdEvent)
                {
                    case StartedCommandEvent startedCommandEvent:
                        ProcessId = startedCommandEvent.ProcessId;
                        started.TrySetResult(true);
                        break;
                    case StandardOutputCommandEvent standardOutputCommandEvent:
                        if (!standardOutputCommandEvent.Text.IsNullOrWhiteSpace())
                        {
                            OnLogReceived(standardOutputCommandEvent.Text, LogLevel.Information);
                        }
                        break;
                    case StandardErrorCommandEvent standardErrorCommandEvent:
                        if (!standardErrorCommandEvent.Text.IsNullOrWhiteSpace())
                        {
                            OnLogReceived(standardErrorCommandEvent.Text, LogLevel.Information);
                        }
                        break;
                    case ExitedCommandEvent exitedCommandEvent:
                        var msg = $"{StartCommand} exited with code: {exitedCommandEvent.ExitCode}";
                        OnLogReceived(msg, LogLevel.Information);
                        Logger.LogInformation(msg);
                        // On exit the process handle is released and ProcessId is cleared, so a
                        // finished process is not looked up again.
                        FindProcessById(ProcessId)
                            ?.DisposeAndHideExceptions();
                        ProcessId = null;

                        // A clean exit marks the runner Stopped unless a stop is already underway,
                        // which leaves the state to the stop path. A failing exit schedules a
                        // restart only while the runner is Started. In any other state it changes
                        // nothing.
                        if (exitedCommandEvent.ExitCode == 0)
                        {
                            if (State != ApplicationRunnerState.Stopping)
                            {
                                State = ApplicationRunnerState.Stopped;
                            }
                        }
                        else
                        {
                            if (State == ApplicationRunnerState.Started)
                            {
                                ScheduleForRestart();
                            }
                        }
                        break;
                }
            });

        // If the stream ends or faults before a StartedCommandEvent, for example because the
        // process could not launch, this completes the start wait so the await below cannot hang.
        // TrySet means the first outcome wins.
        _ = observeTask.ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                started.TrySetException(t.Exception!.InnerExceptions);
            }
            else
            {
                started.TrySetResult(true);
            }
        }, TaskScheduler.Default);

        await started.Task;
    }

    protected override async Task StopApplicationAsync(bool force = false)
    {
        // Cancelling ends an observed start command or a buffered one that is still running. The
        // null-conditional call tolerates a second stop before the next start.
        _runCancellationTokenSource?.Cancel();
        _runCancellationTokenSource = null;

        // With no stop command, cancelling the start command is the whole stop.
        if (StopCommand.IsNullOrWhiteSpace())
        {
            return;
        }
        
        // The stop command gets one minute, after which this token cancels its execution.
        using var forcefulCts = new CancellationTokenSource(TimeSpan.FromMinutes(1)); 
        
        var command = CliWrap.Cli.Wrap("pwsh")
            .WithArguments("-Command " + StopCommand + " " + StopCommandArgs)
            .WithWorkingDirectory(WorkingDirectory)
            .WithEnvironmentVariables(EnvironmentVariables)
            .WithValidation(CommandResultValidation.None);

        var commandResult = await command.ExecuteBufferedAsync(forcefulCts.Token);
        var msg = $"{StopCommand} exited with code: {commandResult.ExitCode}";
        OnLogReceived(msg, LogLevel.Information);
        Logger.LogInformation(msg);

        if (!commandResult.StandardError.IsNullOrWhiteSpace())
        {
            OnLogReceived(commandResult.StandardError, LogLevel.Information);
            Logger.LogError(commandResult.StandardError);
        }

        if (!commandResult.StandardOutput.IsNullOrWhiteSpace())
        {
            OnLogReceived(commandResult.StandardOutput, LogLevel.Information);
            Logger.LogInformation(commandResult.StandardOutput);
        }

        // A failing stop throws with both command names attached so the caller can tell which pair
        // failed.
        if (commandResult.ExitCode != 0)
        {
            throw new AbpStudioException("AbpStudio:CliApplicationStopFailed")
                .WithData("StartCommand", StartCommand)
                .WithData("StopCommand", StopCommand);
        }
    }

    /// <summary>
    /// Overwrites all command settings and environment variables from the given info. A missing
    /// working directory defaults to "." before it is resolved below.
    /// </summary>
    public void SetApplicationInfo(RunnableApplicationInfo applicationInfo)
    {
        WorkingDirectory = applicationInfo.GetOrDefault(Parameters.WorkingDirectory) ?? ".";
        
        StartCommand = applicationInfo.GetOrDefault(Parameters.StartCommand);

        if (StartCommand.IsNullOrWhiteSpace())
        {
            throw new AbpStudioException(message: "CLI applications should have a `startCommand` value in the run profile configuration!");
        }
         
        StartCommandArgs = applicationInfo.GetOrDefault(Parameters.StartCommandArgs);

        StopCommand = applicationInfo.GetOrDefault(Parameters.StopCommand);
        
        StopCommandArgs = applicationInfo.GetOrDefault(Parameters.StopCommandArgs);
        
        EnvironmentVariables = applicationInfo.EnvironmentVariables;

        // A relative working directory is resolved against the run profile's folder and written
        // back into ApplicationInfo. For example, a profile at /repo/profiles/app.json with
        // "../api" gives /repo/profiles/../api. Rooted paths are kept as they are.
        var profileDirectory = Path.GetDirectoryName(applicationInfo.Profile.Path);
        if (profileDirectory is not null
            && !Path.IsPathRooted(WorkingDirectory))
        {
            WorkingDirectory = ApplicationInfo[Parameters.WorkingDirectory] = Path.Combine(profileDirectory, WorkingDirectory);
        }
    }
}
