// Stands in for the command-line host's help command (namespace Volo.Abp.Cli.Commands). With no
// target it lists every registered command with its short description; "help <command>" prints that
// command's usage. An unknown command (as the command or as help's target) is named before the list.
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Cli.Args;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public class HelpCommand : IConsoleCommand, ITransientDependency
{
    public const string Name = "help";

    protected AbpCliOptions Options { get; }

    protected IServiceProvider ServiceProvider { get; }

    public HelpCommand(IOptions<AbpCliOptions> options, IServiceProvider serviceProvider)
    {
        Options = options.Value;
        ServiceProvider = serviceProvider;
    }

    public Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var commandName = commandLineArgs.IsCommand(Name) ? commandLineArgs.Target : commandLineArgs.Command;

        if (commandName != null && Options.Commands.TryGetValue(commandName, out var commandType))
        {
            var command = (IConsoleCommand)ServiceProvider.GetRequiredService(commandType);
            Console.WriteLine(command.GetUsageInfo());
            return Task.CompletedTask;
        }

        if (commandName != null)
        {
            Console.WriteLine($"Unknown command: '{commandName}'.");
            Console.WriteLine();
        }

        Console.WriteLine(GetUsageInfo());
        return Task.CompletedTask;
    }

    public string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine(Options.ToolName);
        sb.AppendLine();
        sb.AppendLine("Usage:");
        sb.AppendLine();
        sb.AppendLine("    abp <command> <target> [options]");
        sb.AppendLine();
        sb.AppendLine("Command List:");
        sb.AppendLine();

        foreach (var command in Options.Commands.OrderBy(c => c.Key, StringComparer.Ordinal))
        {
            sb.AppendLine("    " + command.Key.PadRight(26) + " " + GetShortDescription(command.Value));
        }

        sb.AppendLine();
        sb.AppendLine("To get a detailed help for a command:");
        sb.AppendLine();
        sb.AppendLine("    abp help <command>");

        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Shows the command list, or the usage of a command.";
    }

    private static string GetShortDescription(Type commandType)
    {
        var method = commandType.GetMethod(
            nameof(GetShortDescription),
            BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy,
            Type.EmptyTypes);

        return method?.Invoke(null, null) as string ?? string.Empty;
    }
}
