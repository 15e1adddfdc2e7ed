/*
 * Holds the names a state check sorted into running and stopped containers.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Running;
public class DockerContainerStateCheckResult
{
    public List<string> RunningServices { get; set; } = new();
    public List<string> StoppedServices { get; set; } = new();
}
