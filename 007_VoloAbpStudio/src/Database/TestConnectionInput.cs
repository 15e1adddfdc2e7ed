/*
 * Carries the connection string to test and a timeout in seconds, which is ten unless one is
 * given.
 */
using System.Diagnostics.CodeAnalysis;

namespace Volo.Abp.Studio.Database;

public class TestConnectionInput
{
    [NotNull]
    public string ConnectionString { get; set; }

    public int TimeoutAsSeconds { get; set; }

    public TestConnectionInput(string connectionString, int timeoutAsSeconds = 10)
    {
        ConnectionString = connectionString;
        TimeoutAsSeconds = timeoutAsSeconds;
    }
}
