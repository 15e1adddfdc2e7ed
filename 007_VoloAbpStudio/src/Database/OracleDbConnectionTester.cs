/*
 * Tests Oracle connectivity with the connection string kept as given, apart from an appended
 * Connection Timeout; no Database segment is stripped. The database check replaces the base flow
 * entirely. A successful open is taken as proof that the database exists, and the table flag comes
 * from the tables owned by the connecting user. DatabaseExistsAsync is therefore never reached
 * from this class and throws if called.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Threading;

namespace Volo.Abp.Studio.Database;

public class OracleDbConnectionTester : DbConnectionTesterBase
{
    public override Task<TestConnectionOutput> TestConnectionAsync(TestConnectionInput input, CancellationToken cancellationToken = default)
    {
        var oracleConnection = new OracleConnection(
            input.ConnectionString
                .EnsureEndsWith(';') + "Connection Timeout=" + input.TimeoutAsSeconds);
        return OpenConnectionAsync(oracleConnection, cancellationToken);
    }

    public override async Task<TestConnectionOutput> TestConnectionWithDatabaseCheckAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        var baseConnectionString = input.ConnectionString
            .EnsureEndsWith(';') + "Connection Timeout=" + input.TimeoutAsSeconds;

        var oracleConnection = new OracleConnection(baseConnectionString);

        try
        {
            // Opened here rather than through CheckDatabaseExistenceAsync, which would call the
            // unsupported DatabaseExistsAsync after opening.
            await oracleConnection.OpenAsync(cancellationToken);

            // The Oracle query ignores the name, so an empty string is passed.
            var hasTables = await HasTablesAsync(oracleConnection, string.Empty, cancellationToken);

            return new TestConnectionOutput(
                true,
                null,
                false,
                true,  // Oracle connection works means database exists
                hasTables);
        }
        catch (OperationCanceledException)
        {
            return new TestConnectionOutput(true, null, true);
        }
        catch (Exception exception)
        {
            return new TestConnectionOutput(false, exception.Message);
        }
        finally
        {
            // Releases the connection on every path, including a failed open or cancellation.
            await oracleConnection.CloseAsync();
            await oracleConnection.DisposeAsync();
        }
    }

    protected override Task<bool> DatabaseExistsAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Use TestConnectionWithDatabaseCheckAsync for Oracle database existence check");
    }

    protected override async Task<bool> HasTablesAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default)
    {
        var cmd = dbConnection.CreateCommand();
        // user_tables lists only tables owned by the connected user, so tables the user can merely
        // access in other schemas are not counted.
        cmd.CommandText = "SELECT COUNT(*) FROM user_tables";

        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(result) > 0;
    }
}
