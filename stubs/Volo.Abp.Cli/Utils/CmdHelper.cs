// Stands in for the command-line host's process runner (namespace Volo.Abp.Cli.Utils). It runs each
// command line for real through the system shell (cmd.exe /C on Windows, /bin/sh -c elsewhere).
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Utils;

public interface ICmdHelper
{
    /// <summary>Runs the command with the console as its input and output, and waits for it.</summary>
    void RunCmd(string command, string? workingDirectory = null);

    void RunCmd(string command, out int exitCode, string? workingDirectory = null);

    /// <summary>Runs the command and returns its standard output followed by its standard error.</summary>
    string RunCmdAndGetOutput(string command, string? workingDirectory = null);

    string RunCmdAndGetOutput(string command, out int exitCode, string? workingDirectory = null);

    /// <summary>
    /// Prints the command, starts it in the background after the delay, and ends this process, so a
    /// command may replace the running tool (e.g. "dotnet tool update").
    /// </summary>
    void RunCmdAndExit(string command, string? workingDirectory = null, int delaySeconds = 0);
}

public class CmdHelper : ICmdHelper, ITransientDependency
{
    public void RunCmd(string command, string? workingDirectory = null)
    {
        RunCmd(command, out _, workingDirectory);
    }

    public void RunCmd(string command, out int exitCode, string? workingDirectory = null)
    {
        using var process = Process.Start(CreateStartInfo(command, workingDirectory, redirect: false))!;
        process.WaitForExit();
        exitCode = process.ExitCode;
    }

    public string RunCmdAndGetOutput(string command, string? workingDirectory = null)
    {
        return RunCmdAndGetOutput(command, out _, workingDirectory);
    }

    public string RunCmdAndGetOutput(string command, out int exitCode, string? workingDirectory = null)
    {
        using var process = Process.Start(CreateStartInfo(command, workingDirectory, redirect: true))!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        exitCode = process.ExitCode;
        return output + error.Result;
    }

    public void RunCmdAndExit(string command, string? workingDirectory = null, int delaySeconds = 0)
    {
        Console.WriteLine("Running: " + command);
        var delayed = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? $"timeout /T {delaySeconds} /NOBREAK > NUL & {command}"
            : $"sleep {delaySeconds}; {command}";
        Process.Start(CreateStartInfo(delayed, workingDirectory, redirect: false));
        Environment.Exit(0);
    }

    private static ProcessStartInfo CreateStartInfo(string command, string? workingDirectory, bool redirect)
    {
        var startInfo = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? new ProcessStartInfo("cmd.exe", "/C " + command)
            : new ProcessStartInfo("/bin/sh", new[] { "-c", command });

        startInfo.UseShellExecute = false;
        startInfo.WorkingDirectory = workingDirectory ?? Directory.GetCurrentDirectory();
        if (redirect)
        {
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
        }

        return startInfo;
    }
}
