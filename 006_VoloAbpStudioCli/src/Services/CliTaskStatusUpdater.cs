/*
 * Shows task progress on the spinner that CliAsyncTaskService is running.
 */
using System;
using System.Threading.Tasks;
using Spectre.Console;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Cli.Services;

public class CliTaskStatusUpdater : ITaskStatusUpdater, ITransientDependency
{
    /// <summary>
    /// Static, so it holds one active task for the whole process, and the task ID passed to
    /// UpdateAsync is ignored.
    /// </summary>
    public static (AsyncTask, StatusContext)? CurrentContext { get; set; }

    public Task UpdateAsync(Guid taskId, string statusMessage)
    {
        if (CurrentContext is not null)
        {
            // Prefixes the message with the task's Definition, so "Build" and "restoring" show as
            // "Build | restoring"; with no active task nothing changes.
            CurrentContext.Value.Item2.Status = $"{CurrentContext.Value.Item1.Definition} | {statusMessage}";
        }

        return Task.CompletedTask;
    }
}
