using System.Threading.Tasks;
using Volo.Abp.Cli.Args;
using CliCommands = Volo.Abp.Cli.Commands;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Signs in through the command-line host's login. The licence is read again on the next start,
/// because the new access token is newer than the cached licence information.
/// </summary>
public class StudioLoginCommand : StudioConsoleCommandBase
{
    private readonly CliCommands.LoginCommand _loginCommand;

    public StudioLoginCommand(CliCommands.LoginCommand loginCommand)
    {
        _loginCommand = loginCommand;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        await _loginCommand.ExecuteAsync(commandLineArgs);
    }

    public override string GetUsageInfo()
    {
        return _loginCommand.GetUsageInfo();
    }

    public static string GetShortDescription()
    {
        return CliCommands.LoginCommand.GetShortDescription();
    }
}
