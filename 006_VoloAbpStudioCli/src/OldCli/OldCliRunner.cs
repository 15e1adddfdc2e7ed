/*
 * Runs legacy CLI commands through the "abp-old" launcher, and installs the latest version first
 * when OldCliRoot has no version folder. It rewrites the template argument, drops the last
 * argument, and runs the launcher in the current directory. It streams the output into the logger.
 * Any stderr output marks the run as failed through the process exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.EventStream;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Cli.OldCli;

public class OldCliRunner : ITransientDependency
{
    private readonly OldCliInstaller _oldCliInstaller;
    private readonly ILogger<OldCliRunner> _logger;

    public OldCliRunner(
        OldCliInstaller oldCliInstaller, ILogger<OldCliRunner> logger)
    {
        _oldCliInstaller = oldCliInstaller;
        _logger = logger;
    }

    public async Task RunAsync(string[] args)
    {
        if (!await _oldCliInstaller.IsInstalledAsync())
        {
            await _oldCliInstaller.InstallAsync();
        }

        // Rewrites args in place before they are passed on.
        AdjustMicroserviceTemplateNameIfNeeded(args);

        var fileName = GetFileName();

        // SkipLast(1) leaves the final element of args out of the forwarded arguments.
        var command = CliWrap.Cli.Wrap(Path.Combine(AbpStudioPaths.OldCliRoot, fileName))
            .WithArguments(args.SkipLast(1))
            .WithWorkingDirectory(Directory.GetCurrentDirectory())
            .WithValidation(CommandResultValidation.None);

        var failed = false;

        // ForEachAsync completes only when the process's event stream ends, so the failure check
        // below sees all output.
        await command.Observe(Encoding.Default, Encoding.Default).ForEachAsync((CommandEvent cmdEvent) =>
        {
            switch (cmdEvent)
            {
                case StandardOutputCommandEvent stdOut:
                    _logger.LogInformation(stdOut.Text);
                    break;
                case StandardErrorCommandEvent stdErr:
                    _logger.LogError(stdErr.Text);
                    // Any stderr line counts as failure, whatever the process exit code; stdout
                    // lines are logged as information only.
                    failed = true;
                    break;
            }
        });

        if (failed)
        {
            Environment.ExitCode = -1;
        }
    }

    /// <summary>
    /// Only the first -t/-template/--t/--template option is checked, and only if a value follows
    /// it. For example, ["new","Acme","-t","Microservice"] finds index 2 and sets args[3] to
    /// "microservice-pro", because the comparison ignores case.
    /// </summary>
    private void AdjustMicroserviceTemplateNameIfNeeded(string[] args)
    {
        var templateNameOptionIndex = args.FindIndex(x => x == "-t" || x == "-template" || x == "--t" || x == "--template");
        if (templateNameOptionIndex < 0 || templateNameOptionIndex >= args.Length - 1)
        {
            return;
        }

        if (args[templateNameOptionIndex + 1].Equals("microservice", StringComparison.OrdinalIgnoreCase))
        {
            args[templateNameOptionIndex + 1] = "microservice-pro";
        }
    }

    /// <summary>
    /// Picks the launcher name written by OldCliInstaller for the current platform; any other
    /// platform throws NotSupportedException.
    /// </summary>
    private string GetFileName()
    {
        if (PlatformHelper.GetOperatingSystem() == OSPlatform.Windows)
        {
            return "abp-old.bat";
        }

        if (PlatformHelper.GetOperatingSystem() == OSPlatform.OSX ||
            PlatformHelper.GetOperatingSystem() == OSPlatform.Linux)
        {
            return "abp-old";
        }

        throw new NotSupportedException();
    }
}
