/*
 * Reads the point-of-sale category tree from SQL Server and checks that its database can be
 * reached. Both methods build the same connection string from the per-request context service.
 * Both take the session id, client address and path before the try block, so that a failure can be
 * logged with them. ReadCategoriesAsync flattens the three tables with one joined query and
 * regroups the rows into nested lists in memory. ReadConn only opens a connection. An exception
 * inside either try block is logged as critical and turned into a null result.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VallaRix.Interfaces;
using VallaRix.Models;
using LordaTec_SiePdv_Online_Orders_PublicVariables;
using LordaTec_SiePdv_Online_Orders_PublicVariables.Interfaces;
using System.Data;

namespace VallaRix.Services
{
    /// <summary>
    /// The category tree: super categories (PdvSup) hold categories (PdvCat), which hold sub
    /// categories (PdvSub). Reads return null when they fail, after logging it.
    /// </summary>
    public class CategoriesOnlineOrders : ICategoriesOnlineOrders
    {
        private readonly ILogger<CategoriesOnlineOrders> _logger;
        private readonly IConfiguration _configuration;
        private readonly PublicVariables _publicVariables;
        private readonly IContextService _contextService;

        public CategoriesOnlineOrders(ILogger<CategoriesOnlineOrders> logger, IConfiguration configuration, PublicVariables publicVariables, IContextService contextService)
        {
            _logger = logger;
            _configuration = configuration;
            _publicVariables = publicVariables;
            _contextService = contextService;
        }

        /// <summary>
        /// The whole tree for "", else only the given category under its super category.
        /// </summary>
        public async Task<List<SuperCat_Data?>> ReadCategoriesAsync(string category)
        {
            string path = _contextService.Path;
            string guid = _contextService.Guid;
            string ip = _contextService.Ip;
            try
            {
                DataTable dt = new DataTable();
                // Trailing semicolons are cut before one is added, so a base string of "Server=s;"
                // becomes "Server=s;Database=" plus the database name, without a doubled
                // separator.
                string con = _contextService.MsSqlConn.TrimEnd(';') + ";" + "Database=" + _contextService.PdvDbName;

                // The LEFT JOINs keep a super category with no categories, and a category with no
                // sub categories, as rows whose missing columns are NULL. With @cat empty every
                // row passes. Otherwise only rows of that category pass, so other super categories
                // and empty ones drop out.
                await using (var connection = new SqlConnection(con))
                await using (var command = new SqlCommand(@"SELECT
	RTRIM( PdvSup_Cve ) AS sup, RTRIM( PdvSup_NomL ) AS supNomL, RTRIM( PdvSup_NomC ) AS supNomC,
	RTRIM( PdvCat_Cve ) AS cat, RTRIM( PdvCat_NomL ) AS catNomL, RTRIM( PdvCat_NomC ) AS catNomC,
	RTRIM( PdvSub_Cve ) AS sub, RTRIM( PdvSub_NomL ) AS subNomL, RTRIM( PdvSub_NomC ) AS subNomC
FROM dbo.PdvSup
	LEFT JOIN dbo.PdvCat ON PdvCat_Sup = PdvSup_Cve
	LEFT JOIN dbo.PdvSub ON PdvSub_Cat = PdvCat_Cve
WHERE @cat = '' OR PdvCat_Cve = @cat
ORDER BY PdvSup_Cve, PdvCat_Cve, PdvSub_Cve;", connection))
                {
                    command.CommandType = CommandType.Text;
                    // A null category is sent as the empty string, which selects the whole tree.
                    command.Parameters.Add("@cat", SqlDbType.VarChar).Value = category ?? "";
                    using (SqlDataAdapter sda = new SqlDataAdapter(command))
                    {
                        // Fill is synchronous and opens and closes the connection itself; Task.Run
                        // moves the blocking call off the caller's thread.
                        await Task.Run(() => sda.Fill(dt));
                    }
                }

                // Rows are grouped by searching the lists built so far, so a super category or
                // category seen again is reused rather than added twice. The ORDER BY keeps the
                // output sorted.
                var tree = new List<SuperCat_Data?>();
                foreach (DataRow row in dt.Rows)
                {
                    var sup = tree.FirstOrDefault(s => s!.SuperCategory == Convert.ToString(row["sup"]));
                    if (sup == null)
                    {
                        sup = new SuperCat_Data { SuperCategory = Convert.ToString(row["sup"])!, LongName = Convert.ToString(row["supNomL"])!, ShortName = Convert.ToString(row["supNomC"])!, Categories = new() };
                        tree.Add(sup);
                    }
                    // A super category without categories comes as one row with a NULL cat; it
                    // stays in the tree with an empty Categories list.
                    if (row["cat"] is DBNull)
                        continue;

                    var cat = sup.Categories.FirstOrDefault(c => c.Category == Convert.ToString(row["cat"]));
                    if (cat == null)
                    {
                        cat = new Cat_Data { Category = Convert.ToString(row["cat"])!, LongName = Convert.ToString(row["catNomL"])!, ShortName = Convert.ToString(row["catNomC"])!, SubCategories = new() };
                        sup.Categories.Add(cat);
                    }
                    // A category without sub categories keeps an empty SubCategories list.
                    if (row["sub"] is not DBNull)
                        cat.SubCategories.Add(new SubCat_Data { SubCategory = Convert.ToString(row["sub"])!, LongName = Convert.ToString(row["subNomL"])!, ShortName = Convert.ToString(row["subNomC"])! });
                }

                return tree;
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "ReadCategoriesAsync - {ex} -- SessionID: {guid} ip: {ip} path: {path}", ex.Message, guid, ip, path);

                // Null, not an empty list, tells the caller the read failed; an empty list means
                // no rows matched.
                return null;
            }
        }

        /// <summary>
        /// Opens the point-of-sale database and answers the server's version, or null when it
        /// can't be reached.
        /// </summary>
        public async Task<string> ReadConn()
        {
            string path = _contextService.Path;
            string guid = _contextService.Guid;
            string ip = _contextService.Ip;
            try
            {
                string con = _contextService.MsSqlConn.TrimEnd(';') + ";" + "Database=" + _contextService.PdvDbName;

                await using (var connection = new SqlConnection(con))
                {
                    // Opening is the whole test, and ServerVersion can only be read on an open
                    // connection.
                    await connection.OpenAsync();

                    return $"Conexion correcta a {_contextService.PdvDbName} (SQL Server {connection.ServerVersion})";
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "ReadConn - {ex} -- SessionID: {guid} ip: {ip} path: {path}", ex.Message, guid, ip, path);

                // The return type is non-nullable, but a failure still answers null, so callers
                // must check for it.
                return null!;
            }
        }
    }
}
