using Microsoft.Data.Sqlite;
using Volo.Abp.Studio.Database;
using Xunit;

namespace StudioCli.Tests;

[Collection(StudioCliCollection.Name)]
public class RemainingTests
{
    private readonly StudioCliFixture _fixture;

    public RemainingTests(StudioCliFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Sqlite_connection_test_finds_no_database_without_making_the_file_then_the_tables_of_one()
    {
        var path = Path.Combine(_fixture.TempFolder, Guid.NewGuid() + ".db");
        var input = new TestConnectionInput("Data Source=" + path);
        var tester = DbConnectionTesterFactory.Get("sqlite");

        var missing = await tester.TestConnectionWithDatabaseCheckAsync(input);
        Assert.True(missing.ConnectionSuccess);
        Assert.False(missing.DatabaseExists);
        Assert.False(File.Exists(path));

        await using (var connection = new SqliteConnection("Data Source=" + path))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Books (Id INTEGER)";
            await command.ExecuteNonQueryAsync();
        }

        var existing = await tester.TestConnectionWithDatabaseCheckAsync(input);
        Assert.True(existing.ConnectionSuccess, existing.ErrorMessage);
        Assert.True(existing.DatabaseExists);
        Assert.True(existing.HasTables);
    }
}
