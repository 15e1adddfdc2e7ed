/*
 * Installs the legacy ABP CLI as a dotnet tool under OldCliRoot, one subfolder per version, and
 * exposes it as an "abp-old" launcher. InstallAsync picks a version, installs it if its folder is
 * missing, and rewrites the launcher script to point at that version. It then makes the launcher
 * reachable through the machine PATH on Windows or a /usr/local/bin link elsewhere. The launcher's
 * header line records the version, and GetInstalledVersionAsync parses it back, so the two formats
 * must stay in step. Steps that need elevated rights relaunch through AdministrativeManager and
 * return early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using CliWrap;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Nuget;
using Volo.Abp.Studio.Permissions;

namespace Volo.Abp.Studio.Cli.OldCli;

public class OldCliInstaller : ITransientDependency
{
    private readonly ILogger<OldCliInstaller> _logger;
    private readonly NugetPackageManager _nugetPackageManager;
    private readonly AdministrativeManager _administrativeManager;

    public OldCliInstaller(
        ILogger<OldCliInstaller> logger,
        NugetPackageManager nugetPackageManager,
        AdministrativeManager administrativeManager)
    {
        _logger = logger;
        _nugetPackageManager = nugetPackageManager;
        _administrativeManager = administrativeManager;
    }

    /// <summary>
    /// Treats the CLI as installed when OldCliRoot holds any subfolder, whatever its version.
    /// Nothing is awaited, so it completes synchronously.
    /// </summary>
    public async Task<bool> IsInstalledAsync()
    {
        return Directory.Exists(AbpStudioPaths.OldCliRoot) &&
               Directory.GetDirectories(AbpStudioPaths.OldCliRoot).Length != 0;
    }

    /// <summary>
    /// Reads the version from the launcher's header. On Windows the first line starting with "REM"
    /// loses its "REM " prefix, so "REM 8.0.0" gives "8.0.0". On macOS and Linux the "# version "
    /// prefix is removed. A missing launcher gives null, and other platforms throw.
    /// </summary>
    public async Task<string?> GetInstalledVersionAsync()
    {
        if (PlatformHelper.GetOperatingSystem() == OSPlatform.Windows)
        {
            var fileName = Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old.bat");
            if (!File.Exists(fileName))
            {
                return null;
            }

            return (await File.ReadAllLinesAsync(fileName))
                .FirstOrDefault(x => x.StartsWith("REM"))?.Replace("REM ", "");
        }
        else if (PlatformHelper.GetOperatingSystem() == OSPlatform.OSX)
        {
            var fileName = Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old");
            if (!File.Exists(fileName))
            {
                return null;
            }

            return (await File.ReadAllLinesAsync(fileName))
                .FirstOrDefault(x => x.StartsWith("# version "))?.Replace("# version ", "");
        }
        else if (PlatformHelper.GetOperatingSystem() == OSPlatform.Linux)
        {
            var fileName = Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old");
            if (!File.Exists(fileName))
            {
                return null;
            }

            return (await File.ReadAllLinesAsync(fileName))
                .FirstOrDefault(x => x.StartsWith("# version "))?.Replace("# version ", "");
        }

        throw new NotSupportedException();
    }

    public async Task InstallAsync(string? version = null)
    {
        _logger.LogInformation("Installing/Updating old CLI...");

        if (!Directory.Exists(AbpStudioPaths.OldCliRoot))
        {
            Directory.CreateDirectory(AbpStudioPaths.OldCliRoot);
        }

        if (version is null)
        {
            // With no version requested, the latest Volo.Abp.Cli version known to the NuGet
            // package manager is used.
            version = (await _nugetPackageManager.GetLatestVersionAsync("Volo.Abp.Cli")).ToString();
        }

        // This overload checks only for the OldCliRoot/<version> folder, so an existing version is
        // not reinstalled.
        if (!await IsInstalledAsync(version))
        {
            var stdErrBuffer = new StringBuilder();
            var addSource = "https://www.myget.org/F/abp-nightly/api/v3/index.json";
            // The --tool-path is the bare version string, which is resolved against the OldCliRoot
            // working directory, so the tool lands in OldCliRoot/<version>. An extra package
            // source is also passed. Validation is turned off, so the exit code is checked by hand
            // and stderr becomes the exception detail.
            var result = await CliWrap.Cli.Wrap("dotnet")
                .WithArguments(new[] { "tool", "install", "volo.abp.cli", "--version", version, "--tool-path", version, "--add-source", addSource })
                .WithWorkingDirectory(AbpStudioPaths.OldCliRoot)
                .WithValidation(CommandResultValidation.None)
                .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stdErrBuffer))
                .ExecuteAsync();

            if (result.ExitCode != 0)
            {
                throw new AbpStudioException("AbpStudio:OldCliInstallationFailed", stdErrBuffer.ToString());
            }
        }

        // The launcher is rewritten even when the version was already present, so switching
        // versions only needs this step and the PATH step.
        await UpdateBatchFileAsync(version);

        await SetEnvironmentVariableAsync(version);

        _logger.LogInformation($"Old CLI ({version}) is installed/updated successfully.");
    }

    private async Task UpdateBatchFileAsync(string version)
    {
        if (PlatformHelper.GetOperatingSystem() == OSPlatform.Windows)
        {
            // %~dp0 expands to the batch file's own folder, so the script runs <version>\abp.exe
            // beside it and forwards all arguments with %*. The REM line is the one
            // GetInstalledVersionAsync parses.
            var fileContent = $"@echo off{Environment.NewLine}" +
                              $"REM {version}{Environment.NewLine}" +
                              $"%~dp0{version}\\abp.exe %*";

            await File.WriteAllTextAsync(Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old.bat"), fileContent);
        }
        else if (PlatformHelper.GetOperatingSystem() == OSPlatform.OSX)
        {
            var filePath = Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old");

            // The script runs the version's abp binary by absolute path and forwards all arguments
            // with "$@". The "# version" line is read back by GetInstalledVersionAsync.
            var command = $"#!/bin/bash{Environment.NewLine}" +
                          $"# version {version}{Environment.NewLine}" +
                          $"{Path.Combine(AbpStudioPaths.OldCliRoot, version, "abp")} \"$@\"";

            await File.WriteAllTextAsync(filePath, command);
            // chmod is started without waiting for it to exit.
            Process.Start("chmod", "+x " + filePath);
        }
        else if (PlatformHelper.GetOperatingSystem() == OSPlatform.Linux)
        {
            var filePath = Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old");

            var command = $"#!/bin/bash{Environment.NewLine}" +
                          $"# version {version}{Environment.NewLine}" +
                          $"{Path.Combine(AbpStudioPaths.OldCliRoot, version, "abp")} \"$@\"";

            await File.WriteAllTextAsync(filePath, command);
            Process.Start("chmod", "+x " + filePath);
        }
        else
        {
            throw new NotSupportedException();
        }
    }

    private Task<bool> IsInstalledAsync(string version)
    {
        return Task.FromResult(Directory.Exists(Path.Combine(AbpStudioPaths.OldCliRoot, version)));
    }

    /// <summary>
    /// Makes the launcher callable by the name abp-old. Each platform branch that lacks elevated
    /// rights asks AdministrativeManager to run an elevated command and returns without changing
    /// anything itself.
    /// </summary>
    private async Task SetEnvironmentVariableAsync(string version)
    {
        if (PlatformHelper.GetOperatingSystem() == OSPlatform.Windows)
        {
            var currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
            // The machine PATH is edited only when it is non-empty and does not already contain
            // OldCliRoot, so repeated installs do not append it twice.
            if (!currentPath.IsNullOrEmpty() && !currentPath.Contains(AbpStudioPaths.OldCliRoot))
            {
                if (!_administrativeManager.IsAdministrator)
                {
                    _logger.LogInformation("Installing with Administrator privileges...");
                    // Relaunches the current executable with "install-old-cli -v <version>" so the
                    // PATH change happens in an elevated process.
                    _administrativeManager.StartAsAdmin(Process.GetCurrentProcess().MainModule!.FileName, "install-old-cli -v " + version);
                    return;
                }

                Environment.SetEnvironmentVariable("PATH", $"{currentPath};{AbpStudioPaths.OldCliRoot}", EnvironmentVariableTarget.Machine);
                // Also updated for the current process, since changing the machine variable does
                // not affect a process that is already running.
                Environment.SetEnvironmentVariable("PATH", $"{currentPath};{AbpStudioPaths.OldCliRoot}", EnvironmentVariableTarget.Process);
            }
        }
        else if (PlatformHelper.GetOperatingSystem() == OSPlatform.OSX)
        {
            if (!_administrativeManager.IsAdministrator)
            {
                _logger.LogInformation("Installing requires superuser privileges...");
                _administrativeManager.StartAsAdmin(Process.GetCurrentProcess().MainModule!.FileName, "install-old-cli -v " + version);
                return;
            }

            // File.Delete does not throw when the file is missing. Removing any existing link
            // first lets CreateSymbolicLink succeed on reinstall.
            File.Delete("/usr/local/bin/abp-old");
            File.CreateSymbolicLink("/usr/local/bin/abp-old", Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old"));
        }
        else if (PlatformHelper.GetOperatingSystem() == OSPlatform.Linux)
        {
            if (!_administrativeManager.IsAdministrator)
            {
                _logger.LogInformation("Installing requires superuser privileges...");
                // Without root rights, the link is created by "ln -sf" run through
                // AdministrativeManager instead of relaunching the CLI.
                _administrativeManager.StartAsAdmin("ln -sf ", Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old") + " /usr/local/bin/abp-old");
                return;
            }

            File.Delete("/usr/local/bin/abp-old");
            File.CreateSymbolicLink("/usr/local/bin/abp-old", Path.Combine(AbpStudioPaths.OldCliRoot, "abp-old"));
        }
        else
        {
            throw new NotSupportedException();
        }
    }
}
