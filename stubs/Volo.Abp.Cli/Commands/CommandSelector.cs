// Stands in for the command-line host's command selection (namespace Volo.Abp.Cli.Commands): the
// command's type by its name in AbpCliOptions.Commands; no command or an unknown one selects help.
using Microsoft.Extensions.Options;
using Volo.Abp.Cli.Args;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public interface ICommandSelector
{
    Type Select(CommandLineArgs commandLineArgs);
}

public class CommandSelector : ICommandSelector, ITransientDependency
{
    protected AbpCliOptions Options { get; }

    public CommandSelector(IOptions<AbpCliOptions> options)
    {
        Options = options.Value;
    }

    public Type Select(CommandLineArgs commandLineArgs)
    {
        if (commandLineArgs.Command != null && Options.Commands.TryGetValue(commandLineArgs.Command, out var commandType))
        {
            return commandType;
        }

        return typeof(HelpCommand);
    }
}
