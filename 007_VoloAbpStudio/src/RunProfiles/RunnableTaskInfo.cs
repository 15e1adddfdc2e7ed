/*
 * A command-line task: an application entry with type "cli", no URLs or folder, empty variables
 * and a fresh execution info.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.RunProfiles;

public class RunnableTaskInfo : RunnableApplicationInfo
{
    public bool? RunOnSolutionOpen { get; set; }

    /// <summary>
    /// A null runOnSolutionOpen leaves the setting unset rather than false.
    /// </summary>
    public RunnableTaskInfo(
        RunProfileInfo profile,
        string name,
        bool? runOnSolutionOpen) : base(
        profile, 
        name, 
        "cli",
        null,
        null,
        null,
        null,
        null,
        new Dictionary<string, string>(),
        new RunnableApplicationExecutionInfo())
    {
        RunOnSolutionOpen = runOnSolutionOpen;
    }
}
