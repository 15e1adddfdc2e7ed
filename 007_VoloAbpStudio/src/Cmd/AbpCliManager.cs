/*
 * Wraps the "abp" command-line tool. Each method builds an argument list, gets a command from the
 * base Create, which uses the given path or the current directory as its working directory, and
 * runs it through the base ExecuteAsync. That call captures stdout and stderr into a
 * DetailedCommandResult. A non-zero exit code does not throw here; callers check the result, for
 * example with ThrowIfFailed.
 */
using CliWrap;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Volo.Abp.Studio.Cmd;

public class AbpCliManager : CommandManagerBase
{
    /// <summary>
    /// This is the executable name that the base Create wraps.
    /// </summary>
    protected override string CommandName => "abp";

    public async Task<DetailedCommandResult> InstallLibsAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        var command = Create(path)
            .WithArguments("install-libs");

        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> CleanAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        var command = Create(path)
            .WithArguments("clean");

        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> GenerateJavascriptProxyAsync(
        string path,
        string url,
        string output,
        string module,
        string serviceType,
        CancellationToken cancellationToken = default)
    {
        // A null option becomes an empty string rather than dropping its flag. A null url, for
        // example, sends "-u" followed by an empty argument, so every flag still has its value
        // after it.
        var arguments = new List<string>
        {
            "generate-proxy", "-t", "js",
            "-u", url ?? string.Empty,
            "-o", output ?? string.Empty,
            "-m", module ?? string.Empty,
            "-st", serviceType ?? string.Empty
        };
        var command = Create(path)
            .WithArguments(arguments);

        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> GenerateCsharpProxyAsync(
        string path,
        string url,
        string folder,
        string module,
        string serviceType,
        bool withoutContracts,
        CancellationToken cancellationToken = default)
    {
        var arguments = new List<string>
        {
            "generate-proxy", "-t", "csharp",
            "-u", url ?? string.Empty,
            "--folder", folder ?? string.Empty
        };
        // The optional flag goes between the folder pair and the module pair, and the order of the
        // other arguments does not change.
        if (withoutContracts)
        {
            arguments.Add("--without-contracts");
        }
        arguments.AddRange(["-m", module ?? string.Empty, "-st", serviceType ?? string.Empty]);

        var command = Create(path)
            .WithArguments(arguments);

        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> UpdateAsync(
        string path,
        string modulePath = null,
        string solutionPath = null,
        CancellationToken cancellationToken = default)
    {
        var arguments = new List<string> { "update" };

        // Each optional pair is added only for a non-null value, so an empty string is still sent
        // as an empty argument.
        if (modulePath != null)
        {
            arguments.AddRange(["-sn", modulePath]);
        }

        if (solutionPath != null)
        {
            arguments.AddRange(["-abpsln", solutionPath]);
        }

        var command = Create(path)
            .WithArguments(arguments);

        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> BundleAsync(
        string path,
        bool force = false,
        string projectType = null,
        CancellationToken cancellationToken = default)
    {
        var arguments = new List<string> { "bundle" };
        // For example, force true with projectType null produces the arguments "bundle -f".
        if (force)
        {
            arguments.Add("-f");
        }

        if (projectType != null)
        {
            arguments.AddRange(["-t", projectType]);
        }

        var command = Create(path)
            .WithArguments(arguments);

        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> SwitchToAsync(
        string path,
        AbpSwitchVersionType versionType,
        CancellationToken cancellationToken = default)
    {
        // The enum member name is lowercased and appended to "switch-to-" to form one argument.
        var command = Create(path)
            .WithArguments($"switch-to-{versionType.ToString().ToLower()}");

        return await ExecuteAsync(command, cancellationToken);
    }

    public async Task<DetailedCommandResult> GetVersionAsync(
        CancellationToken cancellationToken = default)
    {
        // With no path, the command runs in the current directory. The single-string overload
        // passes the text unescaped, so "cli version" reaches the tool as two arguments.
        var command = Create()
            .WithArguments("cli version");

        return await ExecuteAsync(command, cancellationToken);
    }
}
