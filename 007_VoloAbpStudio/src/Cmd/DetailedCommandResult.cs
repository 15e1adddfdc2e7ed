using CliWrap;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Volo.Abp.Studio.Cmd;

/// <summary>
/// Adds the command text and the captured standard output and error output to CliWrap's result.
/// </summary>
public class DetailedCommandResult : CommandResult
{
    public DetailedCommandResult(string command, int exitCode, DateTimeOffset startTime, DateTimeOffset exitTime, string output = null, string errorOutput = null)
        : base(exitCode, startTime, exitTime)
    {
        Command = command;
        Output = output;
        ErrorOutput = errorOutput;
    }

    /// <summary>
    /// The command which is executed. It is concatenated string e.g. "abp install-libs"
    /// </summary>
    public string Command { get; }

    /// <summary>
    /// The standard output of the command.
    /// </summary>
    public string Output { get; }

    /// <summary>
    /// The standard error output of the command.
    /// </summary>
    public string ErrorOutput { get; }

    /// <summary>
    /// Throw an exception when the command fail to execute.
    /// We can customize the exception code and message. There is a default code and message that may be not clear.
    /// </summary>
    /// <param name="code">
    /// The exception error code of the <see cref="UserFriendlyException"/> <br />
    /// Default is "AbpStudio:CliCommandFailed" when no message is given.
    /// </param>
    /// <param name="data">
    /// The data which is shown in the exception as list item. <br />
    /// The keys "ErrorOutput" and "Command" are always set to <see cref="ErrorOutput"/> and <see cref="Command"/> <br />
    /// </param>
    /// <param name="message">
    /// The exception message of the <see cref="UserFriendlyException"/> <br />
    /// Default is null. by the way "Error details: <see cref="ErrorOutput"/>" will be appended to the end of the message.
    /// </param>
    [StackTraceHidden]
    public void ThrowIfFailed(string code = null, Dictionary<string, object> data = null, string message = null)
    {
        // Exit code 0 never throws, whatever arguments are given.
        if (ExitCode == 0)
        {
            return;
        }

        // With a message, the error output is appended and code is left as given, even null. The
        // default code applies only when there is neither a message nor a code.
        if (!message.IsNullOrWhiteSpace())
        {
            message = message + " Error details: " + ErrorOutput;
        }
        else if (code == null)
        {
            code = "AbpStudio:CliCommandFailed";
        }

        if(data == null)
        {
            data = new Dictionary<string, object>();
        }
        // These keys overwrite any caller entries with the same names. The caller's own dictionary
        // is modified.
        data["ErrorOutput"] = ErrorOutput;
        data["Command"] = Command;

        var exception = new UserFriendlyException(message, code);
        foreach(var key in data.Keys)
        {
            exception.Data[key] = data[key];
        }

        throw exception;
    }
}
