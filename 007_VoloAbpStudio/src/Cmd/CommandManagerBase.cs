/*
 * Base for the command-line wrappers: a subclass supplies the executable name, and Create builds a
 * CliWrap command for it. ExecuteAsync pipes stdout and stderr into buffers, runs the command with
 * graceful-then-forceful cancellation, logs the result and returns it as a DetailedCommandResult.
 * Any exception becomes a BusinessException. The class is registered as a singleton, and
 * FileSystem must be set before Create is called without a path.
 */
using CliWrap;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Cmd;

public abstract class CommandManagerBase : ISingletonDependency
{
    public ILogger<CommandManagerBase> Logger { get; set; } = NullLogger<CommandManagerBase>.Instance;
    /// <summary>
    /// This starts as null and is only used when no working directory is given.
    /// </summary>
    public IFileSystem FileSystem { get; set; } = default!;

    protected virtual string CommandName { get; }

    protected virtual Command Create(string path = null)
    {
        return CliWrap.Cli.Wrap(CommandName)
            .WithWorkingDirectory(path ?? FileSystem.Directory.GetCurrentDirectory())
            .WithValidation(CommandResultValidation.None);
    }

    protected virtual async Task<DetailedCommandResult> ExecuteAsync(
        Command command,
        CancellationToken cancellationToken = default)
    {
        var output = new StringBuilder();
        var errorOutput = new StringBuilder();

        command = command
            .WithStandardOutputPipe(PipeTarget.ToStringBuilder(output))
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(errorOutput))
            .WithValidation(CommandResultValidation.None);

        using var forcefulCts = new CancellationTokenSource();
        // Cancelling the caller's token first asks the process to stop gracefully. If it has not
        // exited after 15 seconds, the forceful token fires and CliWrap kills it.
        await using var link = cancellationToken.Register(() =>
        {
            forcefulCts.CancelAfter(TimeSpan.FromSeconds(15));
        });

        try
        {
            var result = await command.ExecuteAsync(forcefulCts.Token, cancellationToken);
            // Even if the process exited normally after a graceful stop, cancellation is still
            // reported, and the catch below wraps it.
            cancellationToken.ThrowIfCancellationRequested();
            
            Logger.LogInformation("CLI command executed. Command: {CommandName}\n Working directory: {Path} \n {@CommandResult}",
                command.ToString(),
                command.WorkingDirPath,
                result);

            return new DetailedCommandResult(command.ToString(), result.ExitCode, result.StartTime, result.ExitTime, output.ToString(), errorOutput.ToString());
        }
        catch (Exception ex)
        {
            throw new BusinessException("AbpStudio:CliCommandFailed")
            {
                Data =
                {
                    { "Command", command.ToString() },
                    { "ErrorOutput", ex.ToString() }
                }
            };
        }
    }

    /// <summary>
    /// Runs an arbitrary argument list, letting callers use commands that have no dedicated method.
    /// </summary>
    public virtual async Task<DetailedCommandResult> ExecuteAsync(IEnumerable<string> args, string path = null, CancellationToken cancellationToken = default)
    {
        var command = Create(path).WithArguments(args);
        return await ExecuteAsync(command, cancellationToken);
    }
}
