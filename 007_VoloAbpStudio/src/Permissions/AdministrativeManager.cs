/*
 * Checks whether the current process runs with administrator rights and starts commands with
 * elevated rights. Each platform gets its own path: runas on Windows, osascript on macOS and sudo
 * on Linux. Any other platform throws PlatformNotSupportedException. StartAsAdmin hands the macOS
 * work to a background task. StartAsAdminAsync waits for the Windows process to finish and runs
 * the macOS command inline.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Permissions;

public class AdministrativeManager : ISingletonDependency
{
    /// <summary>
    /// Binds the libc getuid call, which returns the calling process's user id. Root has id 0.
    /// </summary>
    [DllImport("libc")]
    public static extern uint getuid();

    private ICmdHelper CmdHelper { get; }

    private readonly ILogger<AdministrativeManager> _logger;

    public AdministrativeManager(ICmdHelper cmdHelper, ILogger<AdministrativeManager> logger)
    {
        CmdHelper = cmdHelper;
        _logger = logger;
    }

    /// <summary>
    /// The check runs again on every read. Nothing is cached.
    /// </summary>
    public bool IsAdministrator
    {
        get
        {
            return CheckIsAdministrator();
        }
    }

    public void StartAsAdmin(string fileName, string arguments)
    {
        // The command is wrapped in cmd.exe /c so that fileName and arguments run as one line. The
        // runas verb brings up the elevation prompt, and the method does not wait for the process.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            new Process
            {
                StartInfo =
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{fileName} {arguments}\"",
                    UseShellExecute = true,
                    Verb = "runas" // Request admin access
                }
            }.Start();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // The command goes into a uniquely named temp script that osascript runs with
            // administrator privileges. The file name is quoted here and in StartAsAdminAsync.
            var shellCommand = $"\"{fileName}\" {arguments}";
            var startScriptFile = Path.Combine(Path.GetTempPath(), $"start-abp-studio-{Guid.NewGuid()}.sh");
            File.WriteAllText(startScriptFile, shellCommand);

            // The osascript call runs on a separate task, so StartAsAdmin returns before the
            // password prompt is answered. Exceptions thrown inside the task never reach the
            // caller.
            Task.Factory.StartNew(() =>
            {
                // The shell is chosen in this order: ABP_STUDIO_SHELL from the user-level
                // environment, then SHELL, then /bin/zsh.
                var shell =
                    Environment.GetEnvironmentVariable("ABP_STUDIO_SHELL",
                        EnvironmentVariableTarget.User) ??
                    Environment.GetEnvironmentVariable("SHELL") ??
                    "/bin/zsh";

                // The \\\" sequences put escaped quotes inside the AppleScript string, so the
                // shell and the script path arrive as one quoted do shell script command.
                var fullCommandToRunAsAdmin =
                    $"osascript -e 'do shell script \\\"{shell} {startScriptFile}\\\" with administrator privileges'";

                _logger.LogInformation(
                    $"Executing command for starting as admin: {fullCommandToRunAsAdmin}");
                CmdHelper.RunCmd(fullCommandToRunAsAdmin);
            });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // sudo is started directly without a shell. Both output streams are redirected so they
            // can be echoed to the console once the process has exited.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "sudo",
                Arguments = $"{fileName} {arguments}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    // Standard output is read to the end before standard error. The call therefore
                    // blocks until the child closes its output.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    Console.WriteLine("Output: " + output);
                    if (!string.IsNullOrEmpty(error))
                    {
                        Console.WriteLine("Error: " + error);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
            }
        }
        else
        {
            throw new PlatformNotSupportedException();
        }
    }

    public async Task StartAsAdminAsync(string fileName, string arguments)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Unlike StartAsAdmin, the file is launched directly without cmd.exe, and the method
            // awaits its exit.
            var process = new Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas" // Request admin access
                }
            };

            process.Start();
            await process.WaitForExitAsync();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var shellCommand = $"\"{fileName}\" {arguments}";
            var startScriptFile = Path.Combine(Path.GetTempPath(), $"start-abp-studio-{Guid.NewGuid()}.sh");
            await File.WriteAllTextAsync(startScriptFile, shellCommand);
            // The command runs inline rather than on a background task, and the shell is always
            // /bin/zsh.
            CmdHelper.RunCmdAndGetOutput(
                $"osascript -e 'do shell script \\\"/bin/zsh {startScriptFile}\\\" with administrator privileges'");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "sudo",
                Arguments = $"{fileName} {arguments}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using Process process = Process.Start(processStartInfo);
                // The reads are synchronous, standard output first, and only then is the exit
                // awaited.
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                await process.WaitForExitAsync();

                Console.WriteLine("Output: " + output);
                if (!string.IsNullOrEmpty(error))
                {
                    Console.WriteLine("Error: " + error);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
            }
        }
        else
        {
            throw new PlatformNotSupportedException();
        }
    }

    /// <summary>
    /// Windows checks membership in the built-in Administrators role. Every other platform counts
    /// only user id 0 as administrator.
    /// </summary>
    private static bool CheckIsAdministrator()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        return getuid() == 0;
    }
}
