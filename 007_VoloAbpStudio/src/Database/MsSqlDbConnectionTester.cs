/*
 * Tests SQL Server connectivity against the server rather than a specific database. The connection
 * string has its doubled Server backslashes collapsed and any Database segment removed, then the
 * input's Connection Timeout is appended. The database check reads the name from the original
 * string. On the connection opened by the base class, it asks sys.databases whether that database
 * exists and counts its base tables through a three-part name.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Threading;

namespace Volo.Abp.Studio.Database;

public class MsSqlDbConnectionTester : DbConnectionTesterBase
{
    public override Task<TestConnectionOutput> TestConnectionAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        // For Server=.\\SQLEXPRESS;Database=App; and a 30-second timeout, the result is
        // Server=.\SQLEXPRESS;Connection Timeout=30. EnsureEndsWith adds a semicolon only when one
        // is missing.
        var sqlConnection = new SqlConnection(NormalizeConnectionString(input.ConnectionString, true)
            .EnsureEndsWith(';') + "Connection Timeout=" + input.TimeoutAsSeconds);
        return OpenConnectionAsync(sqlConnection, cancellationToken);
    }

    public override async Task<TestConnectionOutput> TestConnectionWithDatabaseCheckAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        // Read before normalization, because the normalized string no longer holds the Database
        // segment.
        var databaseName = ExtractDatabaseName(input.ConnectionString);
        var baseConnectionString = NormalizeConnectionString(input.ConnectionString, true)
            .EnsureEndsWith(';') + "Connection Timeout=" + input.TimeoutAsSeconds;

        var sqlConnection = new SqlConnection(baseConnectionString);
        return await CheckDatabaseExistenceAsync(sqlConnection, databaseName, cancellationToken);
    }

    protected override async Task<bool> DatabaseExistsAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        var cmd = dbConnection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @databaseName";
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = "@databaseName";
        parameter.Value = databaseName;
        cmd.Parameters.Add(parameter);

        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        // Any matching row gives a positive count and therefore true.
        return Convert.ToInt32(result) > 0;
    }

    protected override async Task<bool> HasTablesAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        var cmd = dbConnection.CreateCommand();
        // A name cannot be a parameter inside an object name, so it is bracket-quoted with each ]
        // doubled, e.g. a]b becomes [a]]b]. Only BASE TABLE rows count, so views are ignored.
        cmd.CommandText = $"SELECT COUNT(*) FROM [{databaseName?.Replace("]", "]]")}].INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";

        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(result) > 0;
    }
}
