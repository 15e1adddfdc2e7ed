/*
 * Tests MySQL connectivity at server level by stripping any Database segment, without the
 * backslash handling used for SQL Server, and appending the input timeout. A MySQL database is a
 * schema, so existence is looked up in INFORMATION_SCHEMA.SCHEMATA and tables are counted in
 * INFORMATION_SCHEMA.TABLES for that schema. Both queries bind the name as a parameter on the
 * connection the base class opens.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Threading;

namespace Volo.Abp.Studio.Database;

public class MySqlDbConnectionTester : DbConnectionTesterBase
{
    public override Task<TestConnectionOutput> TestConnectionAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        // E.g. Server=db;Database=App;Uid=u; with a timeout of 15 becomes
        // Server=db;Uid=u;Connection Timeout=15.
        var mySqlConnection = new MySqlConnection(
            NormalizeConnectionString(input.ConnectionString)
                .EnsureEndsWith(';') + "Connection Timeout=" + input.TimeoutAsSeconds);
        return OpenConnectionAsync(mySqlConnection, cancellationToken);
    }

    public override async Task<TestConnectionOutput> TestConnectionWithDatabaseCheckAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        // Taken from the original string, since normalization removes the Database segment.
        var databaseName = ExtractDatabaseName(input.ConnectionString);
        var baseConnectionString = NormalizeConnectionString(input.ConnectionString)
            .EnsureEndsWith(';') + "Connection Timeout=" + input.TimeoutAsSeconds;

        var mySqlConnection = new MySqlConnection(baseConnectionString);
        return await CheckDatabaseExistenceAsync(mySqlConnection, databaseName, cancellationToken);
    }

    protected override async Task<bool> DatabaseExistsAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        var cmd = dbConnection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @databaseName";
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = "@databaseName";
        parameter.Value = databaseName;
        cmd.Parameters.Add(parameter);

        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        // A schema name appears in SCHEMATA at most once, so the count is 0 or 1.
        return Convert.ToInt32(result) > 0;
    }

    protected override async Task<bool> HasTablesAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        var cmd = dbConnection.CreateCommand();
        // Counts only base tables in that schema, so a schema holding only views reports no
        // tables.
        cmd.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @databaseName AND TABLE_TYPE = 'BASE TABLE'";
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = "@databaseName";
        parameter.Value = databaseName;
        cmd.Parameters.Add(parameter);

        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(result) > 0;
    }
}
