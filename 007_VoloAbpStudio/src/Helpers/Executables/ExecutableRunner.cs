/*
 * Starts executables as child processes and stops them later, keying each one by its file path.
 * StartAsync registers two cancellation sources per path, one graceful and one forceful, and
 * streams process events to the logger. StopAsync and StopAllAsync cancel the graceful source at
 * once, schedule the forceful one ten seconds later and drop both entries. A path being present in
 * the graceful dictionary is what counts as running, so the duplicate check in StartAsync and
 * IsAnyRunning both read that dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.EventStream;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Helpers.Executables;

public class ExecutableRunner : IExecutableRunner, ISingletonDependency
{
    /// <summary>
    /// Cancelling one of these asks CliWrap to stop the matching process gracefully; a key here
    /// means the executable is treated as running.
    /// </summary>
    private Dictionary<string, CancellationTokenSource> ExecutableGracefulCancellationTokenSources { get; } = new();

    /// <summary>
    /// Cancelling one of these makes CliWrap kill the matching process; the stop methods delay it
    /// by ten seconds.
    /// </summary>
    private Dictionary<string, CancellationTokenSource>
        ExecutableForcefulCancellationTokenSources { get; } = new();
    
    public ILogger<ExecutableRunner> Logger { get; set; }

    public async Task StartAsync(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(path);
        }

        if (ExecutableGracefulCancellationTokenSources.ContainsKey(path))
        {
            // Executable is already running.
            return;
        }

        Logger.LogInformation($"Starting executable: {path}");

        var gracefulCts = new CancellationTokenSource();
        var forcefulCts = new CancellationTokenSource();

        // Registering here is what later lets StopAsync find the process; nothing removes the
        // entry when the process exits on its own.
        ExecutableGracefulCancellationTokenSources.Add(path, gracefulCts);
        ExecutableForcefulCancellationTokenSources.Add(path, forcefulCts);
        
        Command? cmd = null;

        // On Windows the path is run through PowerShell's -Command with the path in quotes;
        // elsewhere the file is launched directly. Validation is off, so a nonzero exit code is
        // logged instead of thrown.
        if (PlatformHelper.GetPlatform() == RuntimePlatform.Windows)
        {
            cmd = CliWrap.Cli.Wrap("pwsh")
                .WithArguments($"-Command \"{path}\"")
                .WithWorkingDirectory(Path.GetDirectoryName(path))
                .WithValidation(CommandResultValidation.None);
        }
        else
        {
            cmd = CliWrap.Cli.Wrap(path)
                .WithWorkingDirectory(Path.GetDirectoryName(path))
                .WithValidation(CommandResultValidation.None);
        }

        // Observe takes the forceful token first and the graceful token second; the event loop is
        // not awaited, so StartAsync returns without waiting for the process and logging continues
        // in the background.
        cmd.Observe(Encoding.Default, Encoding.Default, forcefulCts.Token, gracefulCts.Token)
            .ForEachAsync(cmdEvent =>
            {
                switch (cmdEvent)
                {
                    case StartedCommandEvent started:
                        Logger.LogInformation($"Process started; ID: {started.ProcessId}");
                        break;
                    case StandardErrorCommandEvent stdErr:
                        Logger.LogError($"Error while running executable: {path}. Error: {stdErr.Text}");
                        break;
                    case ExitedCommandEvent exited:
                        if (exited.ExitCode != 0)
                        {
                            Logger.LogError($"Error while running executable: {path}");
                        }
                        break;
                }
            }, forcefulCts.Token);
    }

    public async Task StopAsync(string path)
    {
        Logger.LogInformation($"Stopping executable: {path}");
        
        ExecutableGracefulCancellationTokenSources.GetValueOrDefault(path)?.Cancel();
        // The forceful cancel fires ten seconds after the graceful one, which gives the process
        // that long to exit before it is killed.
        ExecutableForcefulCancellationTokenSources.GetValueOrDefault(path)?.CancelAfter(TimeSpan.FromSeconds(10));
        
        // Entries are removed at once, so IsAnyRunning can return false while a process is still
        // shutting down; an unknown path only produces the log line.
        ExecutableGracefulCancellationTokenSources.Remove(path);
        ExecutableForcefulCancellationTokenSources.Remove(path);
    }
    
    public async Task StopAllAsync()
    {
        foreach (var gracefulCancellationTokenSource in ExecutableGracefulCancellationTokenSources)
        {
            Logger.LogInformation($"Stopping executable: {gracefulCancellationTokenSource.Key}");
            
            gracefulCancellationTokenSource.Value.Cancel();
            ExecutableForcefulCancellationTokenSources.GetValueOrDefault(gracefulCancellationTokenSource.Key)?.CancelAfter(TimeSpan.FromSeconds(10));
        }

        // Both maps are cleared only after every tracked process has been signalled.
        ExecutableGracefulCancellationTokenSources.RemoveAll(x => true);
        ExecutableForcefulCancellationTokenSources.RemoveAll(x => true);
    }

    public bool IsAnyRunning()
    {
        return ExecutableGracefulCancellationTokenSources.Any();
    }
}
