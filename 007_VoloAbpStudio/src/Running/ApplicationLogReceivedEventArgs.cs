/*
 * Pairs application log text with its log level; only the level can be reassigned later.
 */
using Microsoft.Extensions.Logging;

namespace Volo.Abp.Studio.Running;

public class ApplicationLogReceivedEventArgs
{
    public string Text { get; }

    public LogLevel LogLevel { get; set; }

    public ApplicationLogReceivedEventArgs(string text, LogLevel logLevel)
    {
        Text = text;
        LogLevel = logLevel;
    }
}
