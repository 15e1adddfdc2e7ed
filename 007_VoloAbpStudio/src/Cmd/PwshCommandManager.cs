/*
 * Runs PowerShell commands: the override puts "-Command" before the given arguments and hands the
 * list to the base execution, so the arguments are taken as command text.
 */
using CliWrap;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Cmd;

public class PwshCommandManager : CommandManagerBase
{
    protected override string CommandName => "pwsh";

    public override Task<DetailedCommandResult> ExecuteAsync(IEnumerable<string> args, string path = null, CancellationToken cancellationToken = default)
    {
        // Copying into a new list lets the insert leave the caller's sequence unchanged.
        var argsList = new List<string>(args);
        argsList.Insert(0, "-Command");
        return base.ExecuteAsync(argsList, path, cancellationToken);
    }
}
