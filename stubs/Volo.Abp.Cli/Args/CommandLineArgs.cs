// Stands in for the command-line host's parsed arguments (namespace Volo.Abp.Cli.Args): the command,
// its target and its options.
namespace Volo.Abp.Cli.Args;

public class CommandLineArgs
{
    /// <summary>The first word, e.g. "new" in "abp new Acme.Shop -o out"; null when none was given.</summary>
    public string? Command { get; }

    /// <summary>The free words after the command, joined by a space, e.g. "Acme.Shop"; null when none.</summary>
    public string? Target { get; }

    /// <summary>Option names without their dashes, e.g. "o" -> "out"; a flag's value is null.</summary>
    public AbpCommandLineOptions Options { get; } = new();

    public CommandLineArgs(string? command = null, string? target = null)
    {
        Command = command;
        Target = target;
    }

    public bool IsCommand(string command)
    {
        return string.Equals(Command, command, StringComparison.OrdinalIgnoreCase);
    }
}

public class AbpCommandLineOptions : Dictionary<string, string?>
{
    /// <summary>The value of the first of the names that was given, e.g. GetOrNull("o", "output-folder").</summary>
    public string? GetOrNull(string name, params string[] alternativeNames)
    {
        if (TryGetValue(name, out var value))
        {
            return value;
        }

        foreach (var alternativeName in alternativeNames)
        {
            if (TryGetValue(alternativeName, out value))
            {
                return value;
            }
        }

        return null;
    }
}
