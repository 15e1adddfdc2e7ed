// Stands in for the command-line host's usage error (namespace Volo.Abp.Cli): the CLI prints its
// message instead of a stack trace.
namespace Volo.Abp.Cli;

public class CliUsageException : Exception
{
    public CliUsageException(string message)
        : base(message)
    {
    }
}
