/*
 * Runs a .NET project through the dotnet CLI and manages its lifecycle for the runner base class.
 * The constructor resolves the project path against the run profile's directory. RunAsync builds
 * the command line and observes the process events through CliWrap. Those events update ProcessId
 * and State, forward stderr lines as logs, and schedule restarts. StopApplicationAsync cancels the
 * run through two token sources, graceful and forceful, and then kills the process according to
 * the current State. RunAsync replaces both sources on each start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.EventStream;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Kubernetes;
using Volo.Abp.Studio.Kubernetes.Client;
using Volo.Abp.Studio.NetworkInformation;
using Volo.Abp.Studio.RunProfiles;
using Volo.Abp.Studio.Utils;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.Studio.Running;

public class DotnetProjectApplicationRunner : ApplicationRunner
{
    /// <summary>
    /// Identifier that selects this runner kind for an application.
    /// </summary>
    public const string Type = "dotnet-project";
    public string ProjectPath { get; }
    public string ProjectName { get; }

    /// <summary>
    /// Cancelling the graceful token asks CliWrap to stop the process politely, while the forceful
    /// token kills it. Both are recreated on every run.
    /// </summary>
    private CancellationTokenSource _runGracefulCancellationTokenSource = new();
    private CancellationTokenSource _runForcefulCancellationTokenSource = new();


    public DotnetProjectApplicationRunner(
        RunnableApplicationInfo applicationInfo, 
        ILogger logger, 
        NetworkManager networkManager, 
        IHttpClientFactory httpClientFactory) : base(
            applicationInfo, 
            logger, 
            networkManager, 
            httpClientFactory)
    {
        // A missing or blank "path" setting makes construction fail before anything else is set.
        ProjectPath = ApplicationInfo.GetOrDefault("path");

        if (ProjectPath.IsNullOrWhiteSpace())
        {
            throw new AbpStudioException(
                message: "Dotnet applications should have a `path` value in the run profile configuration!"
            );
        }

        EnvironmentVariables = applicationInfo.EnvironmentVariables;

        //We are doing it here serve the profile path correctly.
        var profileDirectory = Path.GetDirectoryName(applicationInfo.Profile.Path);

        if (profileDirectory != null)
        {
            // A relative path is resolved against the directory of the profile file and written
            // back into ApplicationInfo. For example, "../Api/Api.csproj" with the profile in
            // /work/profiles becomes /work/Api/Api.csproj. An absolute path stays as it is.
            ProjectPath = ApplicationInfo["path"] = Path.GetFullPath(ProjectPath, profileDirectory);
        }

        // "/work/Api/Api.csproj" gives the project name "Api".
        ProjectName = Path.GetFileNameWithoutExtension(ProjectPath);
    }

    protected override async Task StartApplicationAsync(bool watch = false, bool skipBuild = false, bool skipRestore = false)
    {
        Logger.LogInformation("Running the project: " + ProjectPath);

        // RunAsync returns once the command has been started, so "has been started" is logged
        // before the process has finished starting up.
        await RunAsync(watch, skipBuild, skipRestore);
        
        Logger.LogInformation("Project has been started: " + ProjectPath);
    }

    protected override async Task StopApplicationAsync(bool force = false)
    {
        try
        {
            Logger.LogInformation("Stopping the project: {ProjectPath}", ProjectPath);

            // Outside Windows, the process is killed before the tokens are cancelled, provided one
            // has been recorded.
            if (ProcessId != null && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                await KillProcessIfAvailableAsync();
            }

            _runGracefulCancellationTokenSource?.Cancel();

            // The forceful token fires three seconds after the graceful one, giving the process
            // time to exit on its own.
            _runForcefulCancellationTokenSource?.CancelAfter(TimeSpan.FromMilliseconds(3000));
        }
        catch (Exception e)
        {
            Logger.LogWarning("An exception has occurred while stopping the project: " + ProjectPath);
            Logger.LogException(e);
        }

        // A forced stop waits three seconds, so the forceful cancellation has fired before State
        // is examined.
        if (force)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(force ? 3000 : 4000));
        }

        // Any state not listed here throws ArgumentOutOfRangeException.
        switch (State)
        {
            case ApplicationRunnerState.Scheduled:
                // A pending restart is cancelled because no process is running to kill.
                await CancelScheduledRestartAsync();
                break;
            case ApplicationRunnerState.Starting:
                // A starting process gets two seconds to come up before the kill attempt.
                await Task.Delay(TimeSpan.FromSeconds(2));
                await KillProcessIfAvailableAsync();
                break;
            case ApplicationRunnerState.Started:
            case ApplicationRunnerState.Stopping:
            case ApplicationRunnerState.Stopped:
                await KillProcessIfAvailableAsync();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Both sources are disposed after a stop, and the next RunAsync creates fresh ones. The
        // forceful one is disposed only once it has fired, as disposing it earlier would cancel
        // its delayed cancellation and leave the process running.
        _runGracefulCancellationTokenSource?.Dispose();
        if (_runForcefulCancellationTokenSource?.IsCancellationRequested == true)
        {
            _runForcefulCancellationTokenSource.Dispose();
        }
    }

    #region functions

    /// <summary>
    /// Keys read from ApplicationInfo for this runner.
    /// </summary>
    public static class Parameters
    {
        public const string Path = "path";
        public const string SelectedTargetFramework = "selectedTargetFramework";
    }

    private Task RunAsync(
        bool watch = false, 
        bool skipBuild = false, 
        bool skipRestore = false)
    {
        // The project file must exist when each run begins, not only when the runner is
        // constructed.
        if (!File.Exists(ProjectPath))
        {
            throw new AbpStudioException(
                "AbpStudio:ProjectFileNotFound")
                .WithData("FilePath", ProjectPath);
        }

        _runGracefulCancellationTokenSource = new CancellationTokenSource();
        _runForcefulCancellationTokenSource = new CancellationTokenSource();

        var targetFramework = ApplicationInfo.GetValueOrDefault(Parameters.SelectedTargetFramework);

        // "net8.0" gives " -f net8.0", and an empty or missing setting adds nothing.
        var frameworkArgument = targetFramework.IsNullOrEmpty() ? string.Empty : $" -f {targetFramework}";

        // Under watch mode the variable is set to "1" unless the profile already defines it.
        if (watch && !EnvironmentVariables.ContainsKey("DOTNET_WATCH_SUPPRESS_LAUNCH_BROWSER"))
        {
            EnvironmentVariables
                .Add("DOTNET_WATCH_SUPPRESS_LAUNCH_BROWSER", "1");
        }
        
        var workingDirectory = Path.GetDirectoryName(ProjectPath);

        // Trailing arguments carrying this Studio instance's id.
        var startedByAbpStudio = $" started-by-abp-studio {AbpStudioDomainModule.ApplicationInfo.InstanceId}";

        string arguments;
        // Example: no watch, skipBuild true and framework net8.0 gives "run --no-build -f net8.0
        // started-by-abp-studio <id>". Watch mode ignores skipBuild and skipRestore.
        if (watch)
        {
            arguments = $"watch run --non-interactive --verbose";
        }
        else
        {
            arguments = "run";
            
            if (skipBuild)
            {
                arguments += " --no-build";
            }

            if (skipRestore)
            {
                arguments += " --no-restore";
            }
        }
        // MAUI projects replace the arguments with "build -t:run" and drop the Studio marker. Only
        // the framework argument is kept.
        if (ApplicationInfo.IsMauiProject)
        {
            arguments = "build -t:run";
            startedByAbpStudio = string.Empty;
        }
        
        // Validation is off, so a non-zero exit does not throw and is handled in the Exited case.
        // The ForEachAsync task is not awaited, so events are processed in the background after
        // RunAsync returns.
        CliWrap.Cli.Wrap("dotnet")
            .WithWorkingDirectory(workingDirectory!)
            .WithEnvironmentVariables(EnvironmentVariables)
            .WithValidation(CommandResultValidation.None)
            .WithArguments( arguments + frameworkArgument + startedByAbpStudio )
            .Observe(
                standardOutputEncoding: Encoding.Default,
                standardErrorEncoding: Encoding.Default,
                forcefulCancellationToken: _runForcefulCancellationTokenSource.Token,
                gracefulCancellationToken: _runGracefulCancellationTokenSource.Token
            ).ForEachAsync(async cmdEvent =>
            {
                switch (cmdEvent)
                {
                    case StartedCommandEvent started:
                        ProcessId = started.ProcessId;
                        break;
                    
                    case StandardOutputCommandEvent stdOut:
                        if (string.IsNullOrWhiteSpace(stdOut?.Text)) break; // skip empty lines.
                        
                        // A watch line that starts with "dotnet watch" and contains "restart is
                        // needed" stops the run and schedules a fresh one. Case is ignored in both
                        // checks.
                        if (watch && 
                            stdOut.Text.Trim().StartsWith("dotnet watch", StringComparison.CurrentCultureIgnoreCase) &&
                            stdOut.Text.Contains("restart is needed", StringComparison.CurrentCultureIgnoreCase))
                        {
                            await StopApplicationAsync();
                            ScheduleForRestart(watch, skipBuild);
                        }

                        break;
                    
                    case StandardErrorCommandEvent stdErr:
                        if (string.IsNullOrWhiteSpace(stdErr?.Text)) break; //skip empty lines.

                        // Stderr lines are forwarded at Information level, not as errors.
                        OnLogReceived(stdErr.Text, LogLevel.Information);
                        break;
                    
                    case ExitedCommandEvent exitedEvent:
                        var message = $"{ProjectName} exited with code: {exitedEvent.ExitCode}";
                        OnLogReceived(message, LogLevel.Error);
                        Logger.LogInformation(message);

                        // The recorded process handle is released and cleared, so the kill step
                        // finds nothing left to kill afterwards.
                        FindProcessById(ProcessId)?.DisposeAndHideExceptions();
                        ProcessId = null;

                        if (exitedEvent.ExitCode == 0)
                        {
                            // A clean exit marks the runner Stopped unless a stop is already in
                            // progress.
                            if (State != ApplicationRunnerState.Stopping)
                            {
                                State = ApplicationRunnerState.Stopped;
                            }
                        }
                        else
                        {
                            // A failed exit while Starting or Started schedules a restart without
                            // watch mode.
                            if (State is ApplicationRunnerState.Started or ApplicationRunnerState.Starting)
                            {
                                ScheduleForRestart(false, skipBuild);
                            }
                        }   

                        break;
                }
            });

        return Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// The kill is skipped when the application has no port setting or when no process is found for
    /// ProcessId.
    /// </summary>
    private async Task KillProcessIfAvailableAsync()
    {
        var port = ApplicationInfo.GetPortOrNull();

        var process = FindProcessById(ProcessId);

        if (port is null || process is null)
        {
            return;
        }

        Logger.LogWarning(
            "The project {ApplicationName} is still running. Killing the process...",
            ApplicationInfo.Name
        );

        try
        {
            // The whole process tree is killed. If that throws, only the process itself is killed.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
            process.Kill();
        }
    }
}
