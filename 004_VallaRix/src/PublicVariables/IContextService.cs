namespace LordaTec_SiePdv_Online_Orders_PublicVariables.Interfaces
{
    /// <summary>
    /// What one request hands to the services: its path, a session id (Guid, as text) and the
    /// caller's address for the log lines, and the connection string and database name from
    /// settings.
    /// </summary>
    public interface IContextService
    {
        string Path { get; }
        string Guid { get; }
        string Ip { get; }
        string MsSqlConn { get; }
        string PdvDbName { get; }
    }
}
