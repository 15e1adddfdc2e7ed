/*
 * Adds an Entity Framework Core migration by running the dotnet ef command line in the project
 * folder, and turns a failed run into an error shown to the user.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Services;

public class DatabaseMigrationService : ITransientDependency
{
    private readonly CmdHelper _cmdHelper;
    private readonly ILogger<DatabaseMigrationService> _logger;

    public DatabaseMigrationService(
        CmdHelper cmdHelper, 
        ILogger<DatabaseMigrationService> logger)
    {
        _cmdHelper = cmdHelper;
        _logger = logger;
    }

    public async Task AddAsync(
        string projectFolderPath,
        string dbContextName = null,
        string outputFolder = null,
        string migrationName = "Initial")
    {
        // Optional flags are left out entirely when blank. Example: dbContextName MyDb gives
        // --context "MyDb".
        var contextOption = string.IsNullOrWhiteSpace(dbContextName) ? string.Empty : "--context " + Quote(dbContextName);
        var outputOption = string.IsNullOrWhiteSpace(outputFolder) ? string.Empty : "--output-dir " + Quote(outputFolder);

        var cmdOutput = _cmdHelper.RunCmdAndGetOutput(
            $"dotnet ef migrations add {Quote(migrationName)} {outputOption} {contextOption}", 
            out var result,
            projectFolderPath);
        
        // A non-zero exit code is the only failure signal; the output is logged and included in
        // the message when present, otherwise a shorter message is thrown.
        if (result != 0)
        {
            if (!string.IsNullOrEmpty(cmdOutput))
            {
                _logger.LogError(cmdOutput);
                throw new UserFriendlyException($"Failed to add migration {migrationName}.{Environment.NewLine}{Environment.NewLine}Details:{Environment.NewLine}{cmdOutput}", logLevel: LogLevel.Warning);
            }
            
            throw new UserFriendlyException($"Failed to add migration {migrationName}.", logLevel: LogLevel.Warning);
        }
    }

    /// <summary>
    /// Example: my"name becomes "myname", and null becomes an empty pair of quotes.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
    }
}
