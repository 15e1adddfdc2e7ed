/*
 * Defines string identifiers for the supported database management systems, collects them in All,
 * and maps each one to its EF Core options-builder extension method name.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common.Types;

public class DatabaseManagementSystemTypes
{
    public const string SQLServer = "sqlserver";
    public const string MySQL = "mysql";
    public const string PostgreSQL = "postgresql";
    public const string Oracle = "oracle";
    public const string OracleDevart = "oracle-devart";
    public const string SQLite = "sqlite";

    public static string[] All =
    {
        SQLServer,
        MySQL,
        PostgreSQL,
        Oracle,
        OracleDevart,
        SQLite
    };

    public static string GetBuilderExtensionMethodName(string dbms)
    {
        // Both Oracle identifiers map to UseOracle; an unknown or null identifier returns an empty
        // string instead of throwing.
        return dbms switch
        {
            SQLServer => "UseSqlServer",
            MySQL => "UseMySQL",
            PostgreSQL => "UseNpgsql",
            Oracle => "UseOracle",
            OracleDevart => "UseOracle",
            SQLite => "UseSqlite",
            _ => string.Empty
        };
    }
}
