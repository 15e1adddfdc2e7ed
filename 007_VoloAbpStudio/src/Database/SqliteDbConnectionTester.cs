/*
 * Tests SQLite connection strings. The plain test appends a Default Timeout and lets the base
 * class open the connection. The detailed test decides existence by checking that the file named
 * in Data Source is on disk, not by opening a connection. Only if the file exists does it open it
 * to count user tables. A missing file is therefore reported as a successful check with
 * databaseExists false.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Volo.Abp.Studio.Database;

public class SqliteDbConnectionTester : DbConnectionTesterBase
{
    public override Task<TestConnectionOutput> TestConnectionAsync(TestConnectionInput input, CancellationToken cancellationToken = default)
    {
        var connectionString = input.ConnectionString
            .EnsureEndsWith(';') + "Default Timeout=" + input.TimeoutAsSeconds;
        
        return OpenConnectionAsync(new SqliteConnection(connectionString), cancellationToken);
    }

    public override async Task<TestConnectionOutput> TestConnectionWithDatabaseCheckAsync(TestConnectionInput input, CancellationToken cancellationToken = default)
    {
        var dbPath = ExtractSqliteDatabasePath(input.ConnectionString);
        var connectionString = input.ConnectionString
            .EnsureEndsWith(';') + "Default Timeout=" + input.TimeoutAsSeconds;
        
        // A relative path is checked against the process's current directory. With no Data Source
        // at all, the database counts as missing and no connection is tried.
        var databaseExists = !string.IsNullOrEmpty(dbPath) && File.Exists(dbPath);
        
        var hasTables = false;
        if (databaseExists)
        {
            var connection = new SqliteConnection(connectionString);
            try
            {
                await connection.OpenAsync(cancellationToken);
                hasTables = await HasTablesAsync(connection, string.Empty, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return new TestConnectionOutput(true, operationCanceled: true);
            }
            catch (Exception e)
            {
                return new TestConnectionOutput(false, e.Message);
            }
            finally
            {
                // The connection is closed and disposed on every path, including the early returns
                // from the catch blocks.
                await connection.CloseAsync();
                await connection.DisposeAsync();
            }
        }

        return new TestConnectionOutput(
            connectionSuccess: true, 
            databaseExists: databaseExists,
            hasTables: hasTables);
    }

    private static string ExtractSqliteDatabasePath(string connectionString)
    {
        // Extract path from "Data Source=path"
        var match = System.Text.RegularExpressions.Regex.Match(connectionString, @"Data Source=([^;]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Group 1 is the text after Data Source= up to the next semicolon or the end, so Data
        // Source=app.db;Cache=Shared yields app.db.
        return match.Success ? match.Groups[1].Value : null;
    }

    protected override Task<bool> DatabaseExistsAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        // For SQLite, we don't use database selection, so this method is not applicable
        // This is handled in TestConnectionWithDatabaseCheckAsync using the database file path
        throw new NotSupportedException("Use TestConnectionWithDatabaseCheckAsync for SQLite database existence check");
    }

    protected override async Task<bool> HasTablesAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        var command = dbConnection.CreateCommand();
        // Names matching the LIKE pattern sqlite_%, which covers SQLite's internal tables, are
        // left out of the count.
        command.CommandText = @"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
        
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(result) > 0;
    }
}
