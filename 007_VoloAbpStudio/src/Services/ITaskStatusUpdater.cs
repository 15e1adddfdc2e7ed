/*
 * Contract that sets a status message for a task identified by Guid.
 */
using System;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Services;

public interface ITaskStatusUpdater
{
    Task UpdateAsync(Guid taskId, string statusMessage);
}
