/*
 * Drives one runnable application through the states Stopped, Starting, Started, Stopping and
 * Scheduled, and leaves the actual launch and shutdown to subclasses through StartApplicationAsync
 * and StopApplicationAsync. Public entry points take the shared semaphore, so only one transition
 * runs at a time, then hand off to private internal methods that check and set State. After a
 * launch, a background health poll moves Starting to Started, or force-stops the application after
 * repeated failures. ScheduleForRestart marks a running application Scheduled and relaunches it
 * after a back-off delay that grows with RestartCount, unless CancelScheduledRestartAsync
 * intervenes first.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Studio.RunProfiles;
using Volo.Abp.Studio.NetworkInformation;
using Volo.Abp.Threading;
using ReactiveUI;

namespace Volo.Abp.Studio.Running;

public abstract class ApplicationRunner : ReactiveObject
{
    /// <summary>
    /// Single-slot lock that serializes state transitions; StartInternalAsync and StopInternalAsync
    /// assume the caller already holds it, which is why RestartAsync can call both inside one lock.
    /// </summary>
    protected readonly SemaphoreSlim Semaphore;
    /// <summary>
    /// The Fody Reactive attribute makes these properties raise change notifications, so bindings
    /// see every State and RestartCount change.
    /// </summary>
    [ReactiveUI.Fody.Helpers.Reactive]
    public ApplicationRunnerState State { get; protected set; }
    [ReactiveUI.Fody.Helpers.Reactive]
    public int RestartCount { get; private set; }
    /// <summary>
    /// Exists only while a scheduled restart is waiting out its delay, so that
    /// CancelScheduledRestartAsync can cut the wait short.
    /// </summary>
    private CancellationTokenSource _restartCancellationTokenSource = null;

    public event EventHandler<ApplicationLogReceivedEventArgs> LogReceived;

    public RunnableApplicationInfo ApplicationInfo { get; }
    public NetworkManager NetworkManager { get; }
    public IHttpClientFactory HttpClientFactory { get; }

    protected const int MaximumMillisecondsToWaitForExit = 3000;

    protected ILogger Logger { get; }
    protected Dictionary<string, string> EnvironmentVariables { get; set; }
    /// <summary>
    /// Polled by RestartAsync through FindProcessById; while it is null the wait-for-exit loop ends
    /// at once.
    /// </summary>
    protected int? ProcessId = null;

    protected ApplicationRunner(
        RunnableApplicationInfo applicationInfo,
        ILogger logger,
        NetworkManager networkManager,
        IHttpClientFactory httpClientFactory)
    {
        State = ApplicationRunnerState.Stopped;
        Semaphore = new SemaphoreSlim(1, 1);

        ApplicationInfo = Check.NotNull(applicationInfo, nameof(applicationInfo));
        Logger = Check.NotNull(logger, nameof(logger));
        NetworkManager = networkManager;
        HttpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Only a Started application can be restarted, and the state check runs before the lock is
    /// taken; unlike StartAsync, no port check runs before the new launch.
    /// </summary>
    public virtual async Task RestartAsync(bool watch = false, bool skipBuild = false)
    {
        if (State != ApplicationRunnerState.Started)
        {
            throw new AbpStudioException(null, "Can not restart an application with state: " + State);
        }

        using (await Semaphore.LockAsync())
        {
            await StopInternalAsync();

            var waitedMilliseconds = 0;
            // Example: if the process is gone after three polls the loop exits at 300 ms; if it
            // never exits, the start goes ahead anyway after 3000 ms.
            while (FindProcessById(ProcessId) != null && waitedMilliseconds < MaximumMillisecondsToWaitForExit)
            {
                waitedMilliseconds += 100;
                await Task.Delay(100);
            }

            await StartInternalAsync(watch, skipBuild);
        }
    }

    /// <summary>
    /// Starting an application that is already Started or Starting does nothing, while Stopping or
    /// Scheduled is an error.
    /// </summary>
    public virtual async Task StartAsync(bool watch = false, bool skipBuild = false, bool skipRestore = false)
    {
        if (State == ApplicationRunnerState.Started || State == ApplicationRunnerState.Starting)
        {
            return;
        }

        if (State != ApplicationRunnerState.Stopped)
        {
            throw new AbpStudioException(null, "Can not start an application with state: " + State);
        }

        using (await Semaphore.LockAsync())
        {
            await CheckPortAvailabilityAsync();
            await StartInternalAsync(watch, skipBuild, skipRestore);
        }
    }

    protected virtual async Task CheckPortAvailabilityAsync()
    {
        var port = ApplicationInfo.GetPortOrNull();
        if (port == null)
        {
            return;
        }

        await NetworkManager.CheckPortInUseAsync(port.Value, ProtocolType.Tcp);
        await NetworkManager.TryExcludeFromReservedPortAsync(port.Value, ProtocolType.Tcp);
    }

    /// <summary>
    /// Caller must hold Semaphore. State stays Starting after StartApplicationAsync returns, and
    /// only the background health check promotes it to Started. RestartCount resets here, so a
    /// manual start also restarts the back-off sequence.
    /// </summary>
    private async Task StartInternalAsync(bool watch = false, bool skipBuild = false, bool skipRestore = false)
    {
        if (State == ApplicationRunnerState.Started)
        {
            return;
        }

        if (State != ApplicationRunnerState.Stopped)
        {
            throw new AbpStudioException(null, "Can not start an application with state: " + State);
        }

        State = ApplicationRunnerState.Starting;
        RestartCount = 0;

        try
        {
            Logger.LogInformation("Starting the application: " + ApplicationInfo.Name);
            await StartApplicationAsync(watch, skipBuild, skipRestore);
            Logger.LogInformation("Application has been started: " + ApplicationInfo.Name);

            // Fire-and-forget, so the caller and the lock are released without waiting for the
            // health check.
            _ = Task.Run(async () => await CheckIfApplicationIsUpAsync(ApplicationInfo));
        }
        catch
        {
            Logger.LogInformation("Application could not be started: " + ApplicationInfo.Name);

            // A launch failure returns the runner to Stopped before the exception propagates, so a
            // later StartAsync is allowed again.
            State = ApplicationRunnerState.Stopped;
            throw;
        }
    }

    protected async Task CheckIfApplicationIsUpAsync(RunnableApplicationInfo applicationInfo)
    {
        // Without a base URL there is nothing to poll, so the application is treated as up at
        // once.
        if (applicationInfo.BaseUrl.IsNullOrWhiteSpace())
        {
            State = ApplicationRunnerState.Started;
            return;
        }

        var httpClient = HttpClientFactory.CreateClient();
        // Example: BaseUrl "x/" and endpoint "/h" give "x/h"; a null endpoint leaves the URL as
        // "x/".
        var url = applicationInfo.BaseUrl.TrimEnd('/') + "/" + applicationInfo.HealthCheckEndpoint?.TrimStart('/');

        var retryCount = 0;

        do
        {
            // Waits 500 ms in 25 ms slices before each attempt, so a stop or schedule that changes
            // State ends the poll within about 25 ms.
            for (var i = 0; i < 20; i++)
            {
                await Task.Delay(25);

                if (State != ApplicationRunnerState.Starting)
                {
                    return;
                }
            }

            try
            {
                // Any HTTP response, even an error status, counts as up, because GetAsync throws
                // only on transport failures; those are swallowed and retried.
                using (await httpClient.GetAsync(url))
                {
                    State = ApplicationRunnerState.Started;
                    return;
                }
            }
            catch
            {
                //ignored
            }
        } while (++retryCount < 200);

        // After 200 attempts, at least about 100 seconds of delays, the application is
        // force-stopped and the failure is reported.
        await StopAsync(true);
        
        throw new AbpStudioException(null, "Application could not be started: " + applicationInfo.Name);
    }

    public virtual async Task StopAsync(bool force = false)
    {
        using (await Semaphore.LockAsync())
        {
            await StopInternalAsync(force);
        }
    }

    /// <summary>
    /// Caller must hold Semaphore. An AbpStudioException from StopApplicationAsync restores the
    /// previous state and propagates; any other exception is swallowed and the runner still ends
    /// Stopped.
    /// </summary>
    private async Task StopInternalAsync(bool force = false)
    {
        if (State == ApplicationRunnerState.Stopped)
        {
            throw new AbpStudioException(null, "Can not stop an application with state: " + State);
        }

        var oldState = State;
        State = ApplicationRunnerState.Stopping;

        try
        {
            Logger.LogInformation("Stopping the application: " + ApplicationInfo.Name);
            await StopApplicationAsync(force);
        }
        catch (Exception ex)
        {
            if (ex is AbpStudioException)
            {
                State = oldState;
                throw;
            }
        }

        Logger.LogInformation("Application has been stopped: " + ApplicationInfo.Name);
        State = ApplicationRunnerState.Stopped;
    }

    /// <summary>
    /// Setting Stopped here also makes the pending restart task return at its final state check,
    /// even if the delay finished before the cancellation arrived.
    /// </summary>
    public virtual async Task CancelScheduledRestartAsync()
    {
        using (await Semaphore.LockAsync())
        {
            if (State != ApplicationRunnerState.Scheduled)
            {
                throw new AbpStudioException(null, "Can not cancel scheduled restart of an application with state: " + State);
            }

            Logger.LogInformation("Cancelling restart schedule for the application: " +
                                  ApplicationInfo.Name);

            _restartCancellationTokenSource?.Cancel();
            State = ApplicationRunnerState.Stopped;

            Logger.LogInformation("Cancelled restart schedule for the application: " +
                                  ApplicationInfo.Name);
        }
    }

    /// <summary>
    /// The synchronous lock marks only a Started or Starting application as Scheduled; otherwise
    /// nothing is scheduled. The wait and the relaunch run on a background task that takes the lock
    /// again for each step.
    /// </summary>
    protected virtual void ScheduleForRestart(bool watch = false, bool skipBuild = false)
    {
        using (Semaphore.Lock())
        {
            if (State != ApplicationRunnerState.Started && State != ApplicationRunnerState.Starting)
            {
                return;
            }

            State = ApplicationRunnerState.Scheduled;
        }

        _ = Task.Run(async () =>
        {
            // Checked again because the state can change between releasing the lock above and this
            // task running.
            using (await Semaphore.LockAsync())
            {
                if (State != ApplicationRunnerState.Scheduled)
                {
                    return;
                }

                _restartCancellationTokenSource = new CancellationTokenSource();
            }

            try
            {
                // Cancellation ends the delay early through the swallowed exception; the state
                // check that follows decides whether to relaunch.
                await Task.Delay(CalculateRestartWaitDuration(), _restartCancellationTokenSource.Token);
            }
            catch
            {
            }
            finally
            {
                _restartCancellationTokenSource = null;
            }

            using (await Semaphore.LockAsync())
            {
                if (State != ApplicationRunnerState.Scheduled)
                {
                    return;
                }

                State = ApplicationRunnerState.Starting;
                // Incremented after the wait, so the first automatic restart waits 2 s and the
                // next one 4 s.
                RestartCount++;

                try
                {
                    Logger.LogInformation("Automatically restarting the application: " + ApplicationInfo.Name);
                    await StartApplicationAsync(watch, skipBuild);
                    Logger.LogInformation("Application has been restarted: " + ApplicationInfo.Name);
                    _ = Task.Run(async () =>
                        await CheckIfApplicationIsUpAsync(ApplicationInfo));
                }
                catch
                {
                    Logger.LogInformation("Application could not be restarted: " + ApplicationInfo.Name);
                    State = ApplicationRunnerState.Stopped;
                }
            }
        });
    }

    /// <summary>
    /// Exponential back-off capped at 16 s: RestartCount 0 gives 2^1 = 2000 ms, 1 gives 4000, 2
    /// gives 8000, and 3 or more give 2^4 = 16000 ms.
    /// </summary>
    private int CalculateRestartWaitDuration()
    {
        return (int)Math.Pow(2, Math.Min(RestartCount + 1, 4)) * 1000;
    }

    protected void OnLogReceived(string text, LogLevel logLevel = LogLevel.Information)
    {
        OnLogReceived(new ApplicationLogReceivedEventArgs(text, logLevel));
    }

    protected virtual void OnLogReceived(ApplicationLogReceivedEventArgs e)
    {
        LogReceived?.Invoke(this, e);
    }

    /// <summary>
    /// Scans every running process for the id; returns null when the id is null or no process
    /// matches.
    /// </summary>
    protected System.Diagnostics.Process? FindProcessById(int? id)
    {
        if (!id.HasValue)
        {
            return null;
        }

        return System.Diagnostics.Process.GetProcesses().FirstOrDefault(x => x.Id == id.Value);
    }

    protected abstract Task StartApplicationAsync(bool watch = false, bool skipBuild = false, bool skipRestore = false);

    /// <summary>
    /// An AbpStudioException thrown here keeps the runner in its previous state, while
    /// StopInternalAsync ignores any other exception.
    /// </summary>
    protected abstract Task StopApplicationAsync(bool force = false);
}
