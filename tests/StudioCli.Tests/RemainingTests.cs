/*
 * Checks two services taken from the shared CLI application. The SQLite connection tester must
 * report a missing database without creating its file, then see the tables once one exists.
 * Template validation must skip only a folder or file whose whole name matches, not names that
 * merely contain one.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Database;
using Volo.Abp.Studio.Scriban;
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
        // A new GUID file name ensures no database exists yet, so the first check meets a missing
        // one.
        var path = Path.Combine(_fixture.TempFolder, Guid.NewGuid() + ".db");
        var input = new TestConnectionInput("Data Source=" + path);
        var tester = DbConnectionTesterFactory.Get("sqlite");

        var missing = await tester.TestConnectionWithDatabaseCheckAsync(input);
        Assert.True(missing.ConnectionSuccess);
        Assert.False(missing.DatabaseExists);
        // Opening a SqliteConnection with default settings creates the file, so its absence shows
        // the check did not do that.
        Assert.False(File.Exists(path));

        // The table is made on a separate connection, which is disposed before the second check
        // runs.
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

    [Fact]
    public async Task Template_validation_excludes_whole_folder_and_file_names_only()
    {
        var dir = Directory.CreateTempSubdirectory("templates-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "obj"));
        foreach (var file in new[] { "ModelBinder.cs", "ObjectMapper.cs", "obj/Generated.cs" })
        {
            // An if with no condition and no end is invalid Scriban, so every file that is
            // validated comes back invalid.
            File.WriteAllText(Path.Combine(dir, file), "{{ if }}");
        }

        var results = await _fixture.Application.ServiceProvider.GetRequiredService<ScribanValidationService>().ValidateTemplatesInDirectoryAsync(dir);
        // Order sorts both sides, so directory enumeration order cannot fail the test.
        Assert.Equal(["ModelBinder.cs", "ObjectMapper.cs"], results.Where(r => !r.IsValid).Select(r => Path.GetFileName(r.TemplateName)).Order());
    }
}
