/*
 * Defines the shared flow for probing a relational database server. A derived tester builds a
 * provider connection, then OpenConnectionAsync or CheckDatabaseExistenceAsync opens it, turns the
 * outcome into a TestConnectionOutput, and closes and disposes it. Both helpers take ownership of
 * the connection they are given, so the caller must not reuse it afterwards. For the existence
 * check, derived classes strip the database from the connection string with
 * NormalizeConnectionString, read it back with ExtractDatabaseName, and supply DatabaseExistsAsync
 * and HasTablesAsync queries that run on the already-open connection.
 */
using Npgsql;
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Database;

public abstract class DbConnectionTesterBase
{
    /// <summary>
    /// Tests the connection without checking for database existence.
    /// </summary>
    public abstract Task<TestConnectionOutput> TestConnectionAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Default implementation that calls TestConnectionAsync.
    /// Override this method to add database existence checking.
    /// </summary>
    public virtual Task<TestConnectionOutput> TestConnectionWithDatabaseCheckAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        // Without an override, the database check falls back to the plain connection test, so no
        // existence or table flags are set here.
        return TestConnectionAsync(input, cancellationToken);
    }

    protected virtual async Task<TestConnectionOutput> OpenConnectionAsync(DbConnection dbConnection, CancellationToken cancellationToken = default)
    {
        try
        {
            if (dbConnection.State != ConnectionState.Open)
            {
                await dbConnection.OpenAsync(cancellationToken);
            }

            return new TestConnectionOutput(true);
        }
        catch(OperationCanceledException)
        {
            // Cancellation is not reported as a failure: success stays true and the third
            // constructor argument is set, which differs from the false-plus-message failure
            // shape.
            return new TestConnectionOutput(true, null, true);
        }
        catch (Exception exception)
        {
            return new TestConnectionOutput(false, exception.Message);
        }
        finally
        {
            // Runs on every path, including cancellation and failed opens, so the connection is
            // always released and cannot be used again by the caller.
            await dbConnection.CloseAsync();
            await dbConnection.DisposeAsync();
        }
    }

    protected static string NormalizeConnectionString(string connString, bool normalizeDoubleBackslashes = false)
    {
        if (normalizeDoubleBackslashes)
        {
            // Only inside the Server value, doubled backslashes collapse to single ones, e.g.
            // Server=host\\inst; becomes Server=host\inst;.
            connString = Regex.Replace(connString, @"Server=([^;]+);", match =>
            {
                return match.Value.Replace(@"\\", @"\");
            });
        }

        // Removes a Database=...; segment so the connection targets the server rather than one
        // database. The match is case-sensitive and needs the trailing semicolon, so
        // Server=a;Database=App;User=b becomes Server=a;User=b.
        return Regex.Replace(connString, @"Database=([^;]+);", string.Empty);
    }

    /// <summary>
    /// Extracts the database name from a connection string.
    /// </summary>
    protected static string ExtractDatabaseName(string connectionString)
    {
        // Ignores case and stops at the next semicolon or at the end, so Server=a;database=App
        // yields App. Returns null when no Database key is present.
        var match = Regex.Match(connectionString, @"Database=([^;]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Checks if the database exists and optionally checks for tables.
    /// </summary>
    protected virtual async Task<TestConnectionOutput> CheckDatabaseExistenceAsync(
        DbConnection dbConnection,
        string databaseName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (dbConnection.State != ConnectionState.Open)
            {
                await dbConnection.OpenAsync(cancellationToken);
            }

            // A missing name still counts as a successful connection, but no existence or table
            // query runs.
            if (string.IsNullOrEmpty(databaseName))
            {
                return new TestConnectionOutput(true);
            }

            // Check if database exists
            var databaseExists = await DatabaseExistsAsync(dbConnection, databaseName, cancellationToken);

            bool hasTables = false;

            // Tables are only queried for a database that was found, so no catalogue query is sent
            // for a database that is not there.
            if (databaseExists)
            {
                hasTables = await HasTablesAsync(dbConnection, databaseName, cancellationToken);
            }

            return new TestConnectionOutput(
                true,
                null,
                false,
                databaseExists,
                hasTables);
        }
        catch(OperationCanceledException)
        {
            return new TestConnectionOutput(true, null, true);
        }
        catch (Exception exception)
        {
            return new TestConnectionOutput(false, exception.Message);
        }
        finally
        {
            // Same release as in OpenConnectionAsync, so the connection is closed and disposed
            // whatever the outcome.
            await dbConnection.CloseAsync();
            await dbConnection.DisposeAsync();
        }
    }

    /// <summary>
    /// Checks if a database exists. Must be implemented by derived classes.
    /// </summary>
    protected abstract Task<bool> DatabaseExistsAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a database has any tables. Must be implemented by derived classes.
    /// </summary>
    protected abstract Task<bool> HasTablesAsync(DbConnection dbConnection, string databaseName, CancellationToken cancellationToken = default);
}
