/*
 * Wraps the dotnet CLI for building, running, cleaning, restoring, EF Core migrations and database
 * updates, and development-certificate checks. Each method builds an argument list and runs it
 * through the base class in the given directory, or the current directory when none is passed.
 * Build, clean and restore use quiet verbosity and errors-only console logging, so the captured
 * output holds mainly errors. The caller decides from ExitCode whether a step failed.
 */
using CliWrap;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Cmd;

public class DotnetCliManager : CommandManagerBase
{
    protected override string CommandName => "dotnet";

    public async Task<DetailedCommandResult> BuildAsync(string path,
        bool graphBuild = false,
        string framework = null,
        CancellationToken cancellationToken = default)
    {
        // The capacity of 4 matches the fixed arguments, and the list grows if optional ones are
        // added.
        var args = new List<string>(4)
        {
            "build",
            "-v:q",
            "/property:WarningLevel=0",
            "/clp:ErrorsOnly" //https://learn.microsoft.com/en-us/visualstudio/msbuild/errors-warnings-and-build-log-messages
        };
        // For example, graphBuild true with framework "net8.0" gives "build -v:q
        // /property:WarningLevel=0 /clp:ErrorsOnly /graphBuild -f net8.0".
        if (graphBuild)
        {
            args.Add("/graphBuild");
        }
        // A whitespace-only framework is skipped, just like null.
        if (!framework.IsNullOrWhiteSpace())
        {
            args.AddRange(["-f", framework]);
        }

        var command = Create(path).WithArguments(args);
        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> RunAsync(string path,
        List<string> args = null,
        CancellationToken cancellationToken = default)
    {
        if (args == null)
        {
            args = new List<string>();
        }

        // "run" goes in front so the caller's entries follow it in their original order.
        args.Insert(0, "run");

        var command = Create(path).WithArguments(args);
        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> CleanAsync(string path,
        CancellationToken cancellationToken = default)
    {
        // The collection expression passes each entry as a separate, escaped argument.
        var command = Create(path).WithArguments(
        [
            "clean",
            "-v:q",
            "/clp:ErrorsOnly"
        ]);

        return await ExecuteAsync(command);
    }

    public async Task<DetailedCommandResult> RestoreAsync(string path,
        CancellationToken cancellationToken = default)
    {
        var command = Create(path).WithArguments(
        [
            "restore",
            "-v:q",
            "/clp:ErrorsOnly"
        ]);

        return await ExecuteAsync(command);
    }

    /// <summary>
    /// migrations add
    /// </summary>
    /// <param name="context">ef context name</param>
    public async Task<DetailedCommandResult> EfMigrationsAddAsync(string path,
        string migrationName,
        string context = null,
        string output = null,
        CancellationToken cancellationToken = default)
    {
        // The migration name comes right after "add" as a positional argument, and the optional
        // flags follow it.
        var args = new List<string>()
        {
            "ef",
            "migrations",
            "add",
            migrationName
        };
        // A context or output directory is added only when it has non-whitespace text. For
        // example, context "AppDbContext" appends "--context AppDbContext".
        if (!string.IsNullOrWhiteSpace(context))
        {
            args.AddRange(["--context", context]);
        }

        if (!string.IsNullOrWhiteSpace(output))
        {
            args.AddRange(["--output-dir", output]);
        }

        var command = Create(path).WithArguments(args);

        return await ExecuteAsync(command);
    }

    /// <summary>
    /// migrations remove
    /// </summary>
    /// <param name="context">ef context name</param>
    public async Task<DetailedCommandResult> EfMigrationsRemoveAsync(string path,
        string context = null,
        CancellationToken cancellationToken = default)
    {
        var args = new List<string>()
        {
            "ef",
            "migrations",
            "remove"
        };
        // As with adding migrations, the context is sent only when it has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(context))
        {
            args.AddRange(["--context", context]);
        }

        var command = Create(path).WithArguments(args);

        return await ExecuteAsync(command);
    }

    /// <summary>
    /// database update
    /// </summary>
    /// <param name="context">ef context name</param>
    public async Task<DetailedCommandResult> EfDatabaseUpdateAsync(string path,
        string context = null,
        CancellationToken cancellationToken = default)
    {
        var args = new List<string>()
        {
            "ef",
            "database",
            "update"
        };
        // Without a context, the choice of database context is left to the ef tool.
        if (!string.IsNullOrWhiteSpace(context))
        {
            args.AddRange(["--context", context]);
        }

        var command = Create(path).WithArguments(args);

        return await ExecuteAsync(command);
    }

    /// <summary>
    /// Check if certificates is installed and current user trusts its certs.
    /// </summary>
    public async Task<DetailedCommandResult> DevCertCheckAsync(CancellationToken cancellationToken = default)
    {
        // No path is given, so the command runs in the current directory.
        var command = Create()
            .WithArguments([
                "dev-certs",
                "https",
                "--check"
            ]);

        return await ExecuteAsync(command, cancellationToken);
    }

    /// <summary>
    /// Ensures the certificates is trusted. It will add certificate to the user’s trust store. This option requires user confirmation on macOS, Windows and Linux with certutil.
    /// </summary>
    public async Task<DetailedCommandResult> DevCertTrustAsync(CancellationToken cancellationToken = default)
    {
        // This also runs in the current directory, and the tool may wait for user confirmation
        // before it exits.
        var command = Create()
            .WithArguments([
                "dev-certs",
                "https",
                "--trust"
            ]);
        
        return await ExecuteAsync(command, cancellationToken);
    }
}
