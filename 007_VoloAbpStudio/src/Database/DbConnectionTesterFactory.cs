/*
 * Maps an exact lowercase DBMS key to a new tester instance on each call. Both Oracle keys share
 * one tester, MongoDB has no entry, and any other value throws ArgumentOutOfRangeException.
 */
using System;

namespace Volo.Abp.Studio.Database;

public class DbConnectionTesterFactory
{
    public static DbConnectionTesterBase Get(string dbms)
    {
        return dbms switch
        {
            "sqlserver" => new MsSqlDbConnectionTester(),
            "mysql" => new MySqlDbConnectionTester(),
            "postgresql" => new PostgreSqlDbConnectionTester(),
            "sqlite" => new SqliteDbConnectionTester(),
            "oracle" or "oracle-devart" => new OracleDbConnectionTester(),
            _ => throw new ArgumentOutOfRangeException(nameof(dbms), dbms, null)
        };
    }
}
