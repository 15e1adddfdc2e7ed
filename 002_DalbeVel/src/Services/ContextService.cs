using LordaTec_SiePdv_Online_Orders_PublicVariables.Interfaces;

namespace DalbeVel.Services
{
    /// <summary>
    /// The request's context for the services: its path and remote address, a fresh session id
    /// for the log lines, and the database connection from settings.
    /// </summary>
    public class ContextService : IContextService
    {
        public ContextService(IHttpContextAccessor httpContextAccessor, IConfiguration configuration)
        {
            var context = httpContextAccessor.HttpContext;
            Path = context?.Request.Path.Value ?? "";
            Ip = context?.Connection.RemoteIpAddress?.ToString() ?? "";
            MsSqlConn = configuration.GetConnectionString("MsSqlConn") ?? "";
            PdvDbName = configuration["PdvDbName"] ?? "";
        }

        public string Path { get; }
        public string Guid { get; } = System.Guid.NewGuid().ToString();
        public string Ip { get; }
        public string MsSqlConn { get; }
        public string PdvDbName { get; }
    }
}
