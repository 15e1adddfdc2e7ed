// Stands in for the command-line host's argument parser (namespace Volo.Abp.Cli.Args).
// Rules: the first word is the command; "-o value" and "--output value" set an option (the name is
// kept without its dashes); an option followed by another option or by nothing is a flag (value
// null); every other word after the command is part of the target, joined by a space. A line of
// text is split on whitespace, keeping "double quoted" parts together.
using System.Text;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Args;

public interface ICommandLineArgumentParser
{
    CommandLineArgs Parse(string[] args);

    CommandLineArgs Parse(string lineText);
}

public class CommandLineArgumentParser : ICommandLineArgumentParser, ITransientDependency
{
    public CommandLineArgs Parse(string[] args)
    {
        var index = 0;
        string? command = null;
        if (args.Length > 0 && !IsOption(args[0]))
        {
            command = args[0];
            index = 1;
        }

        var targetWords = new List<string>();
        var options = new List<KeyValuePair<string, string?>>();
        for (; index < args.Length; index++)
        {
            if (!IsOption(args[index]))
            {
                targetWords.Add(args[index]);
                continue;
            }

            var name = args[index].TrimStart('-');
            string? value = null;
            if (index + 1 < args.Length && !IsOption(args[index + 1]))
            {
                value = args[++index];
            }

            options.Add(new(name, value));
        }

        var commandLineArgs = new CommandLineArgs(command, targetWords.Count == 0 ? null : string.Join(" ", targetWords));
        foreach (var option in options)
        {
            commandLineArgs.Options[option.Key] = option.Value;
        }

        return commandLineArgs;
    }

    public CommandLineArgs Parse(string lineText)
    {
        return Parse(Split(lineText));
    }

    private static bool IsOption(string arg)
    {
        return arg.Length > 1 && arg[0] == '-';
    }

    private static string[] Split(string lineText)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var inQuotes = false;
        var hasWord = false;
        foreach (var c in lineText)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
                hasWord = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasWord)
                {
                    words.Add(word.ToString());
                    word.Clear();
                    hasWord = false;
                }
            }
            else
            {
                word.Append(c);
                hasWord = true;
            }
        }

        if (hasWord)
        {
            words.Add(word.ToString());
        }

        return words.ToArray();
    }
}
