/*
 * Maps a database provider, and for Entity Framework Core also a database management system, to a
 * default connection-string constant built around the MyProjectName database name. MongoDB ignores
 * the DBMS argument. The EF Core path picks one constant per DBMS. Any other provider or DBMS
 * raises an AbpStudioException at Information level that carries the unrecognised value.
 */
using Microsoft.Extensions.Logging;

namespace Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

public static class GenericConnectionStrings
{
    public const string SqlServer = @"Server=(LocalDb)\\MSSQLLocalDB;Database=MyProjectName;Trusted_Connection=True;TrustServerCertificate=true";
    
    /// <summary>
    /// Used instead of SqlServer only when isMicroServiceTemplate is true; it points at localhost
    /// rather than LocalDb.
    /// </summary>
    public const string SqlServerMs = @"Server=localhost;Database=MyProjectName;Trusted_Connection=True;TrustServerCertificate=True";

    public const string MongoDB = @"mongodb://localhost:27017/MyProjectName";

    public const string MySQL = @"Server=localhost;Port=3306;Database=MyProjectName;Uid=root;Pwd=myPassword;";

    public const string PostgreSQL = @"Host=localhost;Port=5432;Database=MyProjectName;User ID=root;Password=myPassword;";

    public const string Oracle = @"Data Source=MyProjectName;";
    public const string OracleDevart = @"Data Source=MyProjectName;User Id=/;Password=;";

    public const string SQLite = @"Data Source=../../MyProjectName.db;";

    public static string GetConnectionString(string databaseProvider, string databaseManagementSystem = null, bool isMicroServiceTemplate = false)
    {
        if (databaseProvider == Types.DatabaseProviderTypes.MongoDb)
        {
            return MongoDB;
        }

        if (databaseProvider == Types.DatabaseProviderTypes.EntityFrameworkCore)
        {
            // Arms are tried in order, so the guarded SQLServer arm must stay above the plain one:
            // ("ef", "sqlserver", true) gives SqlServerMs, and false gives SqlServer. A null DBMS
            // reaches the throwing arm.
            return databaseManagementSystem switch
            {
                Types.DatabaseManagementSystemTypes.SQLServer when isMicroServiceTemplate => SqlServerMs,
                Types.DatabaseManagementSystemTypes.SQLServer => SqlServer,
                Types.DatabaseManagementSystemTypes.MySQL => MySQL,
                Types.DatabaseManagementSystemTypes.PostgreSQL => PostgreSQL,
                Types.DatabaseManagementSystemTypes.Oracle => Oracle,
                Types.DatabaseManagementSystemTypes.OracleDevart => OracleDevart,
                Types.DatabaseManagementSystemTypes.SQLite => SQLite,
                _ => throw new AbpStudioException("AbpStudio:UnknownDatabaseManagementSystem", logLevel: LogLevel.Information)
                    .WithData("Dbms", databaseManagementSystem)
            };
        }

        throw new AbpStudioException("AbpStudio:UnknownDatabaseProvider", logLevel: LogLevel.Information)
            .WithData("Provider", databaseProvider);
    }
}
