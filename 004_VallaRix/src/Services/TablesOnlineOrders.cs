/*
 * Reads the tax-rate table and the sales-type table from the SQL Server database named by the
 * request context, returning TaxType and SalesType lists. Both methods follow the same steps:
 * append Database= to the connection string, fill a DataTable with a fixed query, and convert it
 * through a JSON round trip so the column aliases bind to model properties. On any exception they
 * log at critical level with the context's session id, ip and path, and return null.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using VallaRix.Interfaces;
using VallaRix.Models;
using LordaTec_SiePdv_Online_Orders_PublicVariables;
using LordaTec_SiePdv_Online_Orders_PublicVariables.Interfaces;
using System.Data;

namespace VallaRix.Services
{

    public class TablesOnlineOrders : ITablesOnlineOrders
    {
        private readonly ILogger<TablesOnlineOrders> _logger;
        private readonly IConfiguration _configuration;
        private readonly PublicVariables _publicVariables;
        private readonly IContextService _contextService;

        public TablesOnlineOrders(ILogger<TablesOnlineOrders> logger, IConfiguration configuration, PublicVariables publicVariables, IContextService contextService)
        {
            _logger = logger;
            _configuration = configuration;
            _publicVariables = publicVariables;
            _contextService = contextService;
        }

        /// <summary>
        /// Rows come back ordered by PdvIva_Cve ascending. The aliases id and percent bind to Id
        /// and Percent because Newtonsoft matches names without regard to case. 'percent' is quoted
        /// because PERCENT is a T-SQL keyword.
        /// </summary>
        public async Task<List<TaxType?>> ReadTaxAsync()
        {
            // Path, guid and ip are read before the try so the catch can include them in the log
            // entry.
            string path = _contextService.Path;
            string guid = _contextService.Guid;
            string ip = _contextService.Ip;
            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();
                // If MsSqlConn is null, TrimEnd throws and the method returns null through the
                // catch.
                string con = _contextService.MsSqlConn.TrimEnd(';') + ";";
                string pdvName = _contextService.PdvDbName;

                if (con != null)
                {
                    con += "Database=" + pdvName;
                    await using (var connection = new SqlConnection(con))
                    await using (var command = new SqlCommand($@"SELECT PdvIva_Cve AS id, PdvIva_Porc as 'percent' FROM PdvIva ORDER BY PdvIva_Cve ASC;", connection))
                    {
                        command.CommandType = CommandType.Text;
                        using (SqlDataAdapter sda = new SqlDataAdapter(command))
                        {
                            // An empty PdvIva table gives an empty DataTable, which serializes to
                            // [] and deserializes to an empty list, not null.
                            await Task.Run(() => sda.Fill(dt));
                        }
                    }
                }

                // The JSON array keeps row order, so the list stays sorted by tax id.
                return JsonConvert.DeserializeObject<List<TaxType>>(JsonConvert.SerializeObject(dt));
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "ReadTaxAsync - {ex} -- SessionID: {guid} ip: {ip} path: {path}", ex.Message, guid, ip, path);

                return null;
            }
        }

        /// <summary>
        /// Description is trimmed on both sides in SQL, and priceTable binds to the int PriceTable
        /// property. If a value cannot convert to int, deserialization throws and the catch turns
        /// that into null.
        /// </summary>
        public async Task<List<SalesType?>> ReadSalesTypeAsync()
        {
            string path = _contextService.Path;
            string guid = _contextService.Guid;
            string ip = _contextService.Ip;
            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();
                string con = _contextService.MsSqlConn.TrimEnd(';') + ";";
                string pdvName = _contextService.PdvDbName;

                if (con != null)
                {
                    con += "Database=" + pdvName;
                    await using (var connection = new SqlConnection(con))
                    await using (var command = new SqlCommand($@"SELECT PdvTpo_Cve AS id, LTRIM(RTRIM(PdvTpo_Des)) as description, PdvTpo_Tab as priceTable FROM PdvTpo ORDER BY PdvTpo_Cve ASC;", connection))
                    {
                        command.CommandType = CommandType.Text;
                        using (SqlDataAdapter sda = new SqlDataAdapter(command))
                        {
                            await Task.Run(() => sda.Fill(dt));
                        }
                    }
                }

                // Rows keep the ascending PdvTpo_Cve order from the query, because the JSON array
                // preserves row order.
                return JsonConvert.DeserializeObject<List<SalesType>>(JsonConvert.SerializeObject(dt));
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "ReadSalesTypeAsync - {ex} -- SessionID: {guid} ip: {ip} path: {path}", ex.Message, guid, ip, path);

                // Null here means the query or the conversion failed; a table with no rows gives
                // an empty list instead.
                return null;
            }
        }
    }
}
