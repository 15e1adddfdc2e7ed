/*
 * Byte-backed runner lifecycle states numbered in declared order; default value 0 is Scheduled.
 */
namespace Volo.Abp.Studio.Running;

public enum ApplicationRunnerState : byte
{
    Scheduled,
    Starting,
    Started,
    Stopping,
    Stopped
}
