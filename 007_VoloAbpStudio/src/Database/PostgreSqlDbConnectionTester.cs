/*
 * Tests PostgreSQL connection strings. The plain test appends a timeout and hands a new connection
 * to the base class to open. The detailed test first opens a connection to the postgres system
 * database and looks up the target name in pg_database. Only if that database exists does it open
 * a second connection to the target to count its tables. Each failure is turned into an output
 * object rather than thrown.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Volo.Abp.Studio.Database;

public class PostgreSqlDbConnectionTester : DbConnectionTesterBase
{
    public override Task<TestConnectionOutput> TestConnectionAsync(TestConnectionInput input, CancellationToken cancellationToken = default)
    {
        var connectionString = NormalizeConnectionString(input.ConnectionString)
            .EnsureEndsWith(';') + "timeout=" + input.TimeoutAsSeconds;
        
        return OpenConnectionAsync(new NpgsqlConnection(connectionString), cancellationToken);
    }

    public override async Task<TestConnectionOutput> TestConnectionWithDatabaseCheckAsync(TestConnectionInput input, CancellationToken cancellationToken = default)
    {
        var databaseName = ExtractDatabaseName(input.ConnectionString);
        // Pointing at the postgres system database lets the login be checked even when the target
        // database does not exist yet. For example, Host=h;Database=app with a 10-second timeout
        // becomes Host=h;Database=postgres;timeout=10.
        var dbSystemConnectionString = ReplaceDatabase(input.ConnectionString, "postgres").EnsureEndsWith(';') + "timeout=" + input.TimeoutAsSeconds;

        try
        {
            await using var dbSystemConnection = new NpgsqlConnection(dbSystemConnectionString);
            await dbSystemConnection.OpenAsync(cancellationToken);

            // With no database name in the string, a successful login is the whole result.
            if (string.IsNullOrEmpty(databaseName))
            {
                return new TestConnectionOutput(true);
            }

            var databaseExists = await DatabaseExistsAsync(dbSystemConnection, databaseName, cancellationToken);
            
            var hasTables = false;
            if (databaseExists)
            {
                // Connect to the target database to check for tables
                var targetConnectionString = input.ConnectionString.EnsureEndsWith(';') + "timeout=" + input.TimeoutAsSeconds;
                await using var targetConnection = new NpgsqlConnection(targetConnectionString);
                await targetConnection.OpenAsync(cancellationToken);
                hasTables = await HasTablesAsync(targetConnection, databaseName, cancellationToken);
            }

            return new TestConnectionOutput(
                connectionSuccess: true, 
                databaseExists: databaseExists,
                hasTables: hasTables);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported with connectionSuccess left true and operationCanceled
            // set, so callers must check OperationCanceled before trusting the other flags.
            return new TestConnectionOutput(true, operationCanceled: true);
        }
        catch (Exception e)
        {
            return new TestConnectionOutput(false, e.Message);
        }
    }

    /// <summary>
    /// Replaces the matched Database=value text, with the key matched in any case, by the new name.
    /// If there is no such key, the new key is appended after trailing semicolons are trimmed, so
    /// Host=h; becomes Host=h;Database=postgres.
    /// </summary>
    private static string ReplaceDatabase(string connectionString, string newDatabaseName)
    {
        // Extract database part and replace it
        var match = System.Text.RegularExpressions.Regex.Match(connectionString, @"Database=([^;]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (match.Success)
        {
            return connectionString.Replace(match.Value, $"Database={newDatabaseName}");
        }
        return connectionString.TrimEnd(';') + $";Database={newDatabaseName}";
    }

    protected override async Task<bool> DatabaseExistsAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        var command = dbConnection.CreateCommand();
        // The name goes in as a parameter rather than being spliced into the SQL text.
        command.CommandText = $"SELECT COUNT(*) FROM pg_database WHERE datname = @databaseName";
        var parameter = command.CreateParameter();
        parameter.ParameterName = "@databaseName";
        parameter.Value = databaseName;
        command.Parameters.Add(parameter);
        
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(result) > 0;
    }

    protected override async Task<bool> HasTablesAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        var command = dbConnection.CreateCommand();
        // Counts base tables in the public schema of whatever database the connection is open to;
        // databaseName is not used in the query.
        command.CommandText = @"SELECT COUNT(*) FROM information_schema.tables WHERE table_type = 'BASE TABLE' AND table_schema = 'public'";
        
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(result) > 0;
    }
}
