/*
 * Describes a solution command that runs a terminal command, with the targets that trigger and
 * execute it, plus an optional confirmation prompt and condition.
 */
using System.Collections.Generic;
using Volo.Abp;

namespace Volo.Abp.Studio.Solutions.Commands;

public class SolutionCommandInfo
{
    public string Name { get; set; }
    
    public string DisplayName { get; set; }
    
    public string TerminalCommand { get; set; }
    
    public string WorkingDirectory { get; set; }
    
    /// <summary>
    /// Both target lists start empty rather than null, so callers can add to them without checking
    /// first.
    /// </summary>
    public List<CustomCommandTriggerTargetType> TriggerTargets { get; set; } = new List<CustomCommandTriggerTargetType>();
    
    public List<CustomCommandTriggerTargetType> ExecutionTargets { get; set; } = new List<CustomCommandTriggerTargetType>();

    public bool RequireConfirmation { get; set; }
    
    public string ConfirmationText { get; set; }
    
    public string Condition { get; set; }

    public SolutionCommandInfo(string name, string displayName, string terminalCommand)
    {
        // Only null is rejected; empty or whitespace strings are accepted.
        Check.NotNull(name, nameof(name));
        Check.NotNull(displayName, nameof(displayName));
        Check.NotNull(terminalCommand, nameof(terminalCommand));

        Name = name;
        DisplayName = displayName;
        TerminalCommand = terminalCommand;
    }
}
