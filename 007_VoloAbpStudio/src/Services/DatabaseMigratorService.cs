/*
 * Runs the project's own database migration through dotnet run --migrate-database and throws an
 * error shown to the user on a non-zero exit code.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Services;

public class DatabaseMigratorService : ITransientDependency
{
    public async Task RunAsync(string projectFolderPath)
    {
        var cancellationTokenSource = new CancellationTokenSource();
        // The token cancels the run after two minutes, which ends the wait on a migrator that
        // hangs.
        cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(2));
        
        var result = await CliWrap.Cli.Wrap("dotnet")
            .WithArguments("run --migrate-database")
            .WithWorkingDirectory(Path.GetDirectoryName(projectFolderPath))
            .WithWorkingDirectory(projectFolderPath)
            .WithStandardOutputPipe(PipeTarget.ToStringBuilder(new StringBuilder()))
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(new StringBuilder()))
            .WithValidation(CommandResultValidation.None)
            .ExecuteAsync(cancellationTokenSource.Token);
        
        // Validation is turned off in the builder above, so a failing run returns here with its
        // exit code instead of throwing inside ExecuteAsync.
        if (result.ExitCode != 0)
        {
            throw new UserFriendlyException("Database migration failed!");
        }
    }
}
