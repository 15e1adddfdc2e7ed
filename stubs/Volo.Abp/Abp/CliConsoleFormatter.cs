// Stands in for the framework's console log output: each log line prints as its plain message (with
// the exception, if any), as a command-line program shows it.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;

namespace Volo.Abp;

internal sealed class CliConsoleFormatter : ConsoleFormatter
{
    public const string FormatterName = "abp-cli";

    public CliConsoleFormatter()
        : base(FormatterName)
    {
    }

    public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider scopeProvider, TextWriter textWriter)
    {
        var message = logEntry.Formatter?.Invoke(logEntry.State, logEntry.Exception);
        if (message == null && logEntry.Exception == null)
        {
            return;
        }

        textWriter.WriteLine(message);
        if (logEntry.Exception != null && logEntry.Exception.Message != message)
        {
            textWriter.WriteLine(logEntry.Exception.ToString());
        }
    }
}
