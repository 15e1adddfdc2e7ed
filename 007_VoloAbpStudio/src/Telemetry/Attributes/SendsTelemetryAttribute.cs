using System;

namespace Volo.Abp.Studio.Telemetry.Attributes;

/// <summary>
/// Marks a command whose runs are tracked by the telemetry service. TrackNameRequiredGroups lists
/// the argument groups (1 = the target) whose values go with the tracked name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class SendsTelemetryAttribute : Attribute
{
    public int[] TrackNameRequiredGroups { get; set; } = Array.Empty<int>();
}
