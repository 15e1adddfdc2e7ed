/*
 * Looks up PLU records by code prefix in the SQL Server database named by the request context and
 * returns them as Plu_Data objects. A Database= entry is appended to the context's connection
 * string, and a parameterized query fills a DataTable. The table is then round-tripped through
 * JSON so its column aliases bind to properties by name. Failures are logged with the context's
 * session id, ip and path, and the method returns null.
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

    public class PlusOnlineOrders : IPlusOnlineOrders
    {
        private readonly ILogger<PlusOnlineOrders> _logger;
        private readonly IConfiguration _configuration;
        private readonly PublicVariables _publicVariables;
        private readonly IContextService _contextService;

        public PlusOnlineOrders(ILogger<PlusOnlineOrders> logger, IConfiguration configuration, PublicVariables publicVariables, IContextService contextService)
        {
            _logger = logger;
            _configuration = configuration;
            _publicVariables = publicVariables;
            _contextService = contextService;
        }

        /// <summary>
        /// Prefix match: plu "12" becomes the pattern "12%", which matches "12", "120" and "1234".
        /// Codes starting with '9' are excluded by the query, so plu "9" returns an empty list. An
        /// empty plu matches every code that does not start with 9, and % or _ inside plu act as
        /// wildcards.
        /// </summary>
        public async Task<List<Plu_Data?>> ReadPlusAsync(string plu)
        {
            string path = _contextService.Path;
            string guid = _contextService.Guid;
            string ip = _contextService.Ip;
            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();
                // TrimEnd followed by ';' leaves exactly one separator before Database= is
                // appended; for example, "Server=x;;" becomes "Server=x;". If MsSqlConn is null,
                // this line throws and the catch returns null.
                string con = _contextService.MsSqlConn.TrimEnd(';') + ";";
                string pdvName = _contextService.PdvDbName;

                if (con != null)
                {
                    con += "Database=" + pdvName;
                    // In the query, ismodifier is 1 when PdvPlu_Mod is '1' or when the character
                    // at position 26 or 47 of PdvPlu_Vec is '1'. salestax falls back to 0 when no
                    // PdvIva row matches PdvPlu_TabIva.
                    await using (var connection = new SqlConnection(con))
                    await using (var command = new SqlCommand($@"SELECT
	RTRIM( [PdvPlu_Cve] ) AS plu,
	RTRIM( [PdvPlu_NomL] ) AS longname,
	RTRIM( [PdvPlu_NomC] ) AS shortname,
	PdvPlu.PdvPlu_Pre1 AS price1,
	CASE
	   WHEN PdvPlu.PdvPlu_Mod = '1' OR SUBSTRING(PdvPlu.PdvPlu_Vec, 26, 1) = '1' OR SUBSTRING(PdvPlu.PdvPlu_Vec, 47, 1) = '1' THEN 1
       ELSE 0
    END AS ismodifier,
	PdvPlu.PdvPlu_Tab AS modifierspreset,
	PdvPlu.PdvPlu_Pre2 AS price2,
	PdvPlu.PdvPlu_Pre3 AS price3,
	PdvPlu.PdvPlu_Pre4 AS price4,
	PdvPlu.PdvPlu_Pre5 AS price5,
	PdvPlu.PdvPlu_Pre6 AS price6,
	PdvPlu.PdvPlu_Pre7 AS price7,
	PdvPlu.PdvPlu_Pre8 AS price8,
	PdvPlu.PdvPlu_Pre9 AS price9,
	COALESCE ( PdvIva.PdvIva_Porc, 0 ) AS salestax
FROM
	dbo.PdvPlu LEFT JOIN dbo.PdvIva ON PdvPlu.PdvPlu_TabIva = PdvIva.PdvIva_Cve
WHERE PdvPlu_Cve Like @plu AND PdvPlu_Cve NOT LIKE '9%';", connection))
                    {
                        command.CommandType = CommandType.Text;
                        using (SqlDataAdapter sda = new SqlDataAdapter(command))
                        {
                            command.Parameters.Add("@plu", SqlDbType.VarChar);
                            command.Parameters["@plu"].Value = $"{plu}%";
                            // Fill is synchronous and opens and closes the connection itself;
                            // Task.Run moves that blocking work off the caller's thread.
                            await Task.Run(() => sda.Fill(dt));
                        }
                    }
                }

                // The DataTable serializes to a JSON array of row objects keyed by the query
                // aliases (plu, longname, price1 through price9, salestax), which Newtonsoft then
                // binds to Plu_Data by name.
                return JsonConvert.DeserializeObject<List<Plu_Data>>(JsonConvert.SerializeObject(dt));
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "ReadPlusAsync - {ex} -- SessionID: {guid} ip: {ip} path: {path}", ex.Message, guid, ip, path);

                // On any failure callers get null rather than an empty list, so null means an
                // error and an empty list means no matches.
                return null;
            }
        }
    }


}
