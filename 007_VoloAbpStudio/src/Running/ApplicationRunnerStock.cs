/*
 * Keeps the in-memory list of runners handed to it, as one instance shared across the application,
 * and offers bulk stop and status checks over that list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Running;

public class ApplicationRunnerStock : ISingletonDependency
{
    private readonly DockerContainerApplicationRunner _dockerContainerApplicationRunner;

    private List<ApplicationRunner> ApplicationRunners { get; }
    public Process? AbpCliSuiteProcess { get; set; }

    public ApplicationRunnerStock(DockerContainerApplicationRunner dockerContainerApplicationRunner)
    {
        _dockerContainerApplicationRunner = dockerContainerApplicationRunner;
        ApplicationRunners = new List<ApplicationRunner>();
    }

    public void Add(ApplicationRunner applicationRunner)
    {
        ApplicationRunners.Add(applicationRunner);
    }

    /// <summary>
    /// With a state filter the result is a snapshot copy; without one the live list itself is
    /// returned.
    /// </summary>
    private IEnumerable<ApplicationRunner> GetList(ApplicationRunnerState? state = null)
    {
        if (state.HasValue)
        {
            return ApplicationRunners.Where(x => x.State == state.Value).ToList();
        }
        else
        {
            return ApplicationRunners;
        }
    }

    /// <summary>
    /// Docker containers are stopped first, then every runner not already Stopped is stopped
    /// concurrently; a runner whose StopAsync throws makes the whole call fail.
    /// </summary>
    public async Task StopAllAsync(bool force = false)
    {
        await _dockerContainerApplicationRunner.StopAllAsync();

        await Parallel.ForEachAsync(GetList().Where(x => !x.State.IsIn(ApplicationRunnerState.Stopped)),
            async (runner, _) => { await runner.StopAsync(force); });
    }

    public async Task ClearAllAsync(bool force = false)
    {
        // Drops all tracked runners without stopping them.
        ApplicationRunners.Clear();
    }

    public bool IsAnyRunning()
    {
        // Runners that are Starting, Stopping or Scheduled count as running, not only Started
        // ones.
        return GetList().Any(x => x.State != ApplicationRunnerState.Stopped);
    }
}
