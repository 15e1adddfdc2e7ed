/*
 * Serves catalog and button-board reads from the point-of-sale SQL Server database. Each public
 * read builds a query and runs it through FillAsync, which opens a fresh connection for that one
 * query. Rows come back as a DataTable and become typed lists by a JSON round trip, so each column
 * alias must match a property name of the target class. ReadPresetsAsync builds on ReadPlusAsync:
 * it loads the item and category dictionaries and then walks a board's layout strings to produce
 * one cell for each visible square. Failures are caught in each public method, logged through
 * LogFailure and turned into a null result.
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
using System.Globalization;

namespace VallaRix.Services
{
    /// <summary>
    /// Catalog and button-board reads for the point-of-sale apps: items (PdvPlu), categories
    /// (PdvCat), sub categories (PdvSub), boards (PdvTbr) and their buttons (PdvBot). Every read
    /// returns null when it fails; the error is logged with the session id, ip and path.
    /// </summary>
    public class BackendPdvOnlineOrders : IBackendPdvOnlineOrders
    {
        private readonly ILogger<BackendPdvOnlineOrders> _logger;
        private readonly IConfiguration _configuration;
        private readonly PublicVariables _publicVariables;
        /// <summary>
        /// Gives each query its connection string and database name, and gives each log line its
        /// session id, ip and path.
        /// </summary>
        private readonly IContextService _contextService;

        // The item columns shared by the item reads; the aliases are PLUVista's names.
        private const string PluVistaSelect = @"SELECT
	RTRIM( PdvPlu_Cve ) AS plu,
	RTRIM( PdvPlu_NomL ) AS nombre_largo,
	RTRIM( PdvPlu_NomC ) AS nombre_corto,
	PdvPlu_Pre1 AS precio,
	COALESCE( PdvIva.PdvIva_Porc, 0 ) AS iva,
	CASE
	   WHEN PdvPlu.PdvPlu_Mod = '1' OR SUBSTRING(PdvPlu.PdvPlu_Vec, 26, 1) = '1' OR SUBSTRING(PdvPlu.PdvPlu_Vec, 47, 1) = '1' THEN 1
       ELSE 0
    END AS modificador,
	RTRIM( PdvPlu_Tab ) AS tablero_mod,
	RTRIM( PdvPlu_Cat ) AS categoria
FROM
	dbo.PdvPlu LEFT JOIN dbo.PdvIva ON PdvPlu.PdvPlu_TabIva = PdvIva.PdvIva_Cve
";

        public BackendPdvOnlineOrders(ILogger<BackendPdvOnlineOrders> logger, IConfiguration configuration, PublicVariables publicVariables, IContextService contextService)
        {
            _logger = logger;
            _configuration = configuration;
            _publicVariables = publicVariables;
            _contextService = contextService;
        }

        /// <summary>
        /// queryType 0: items whose code starts with plu (modifier items only when mod is "1");
        /// 1: sub categories; 2: categories; 3: the items of category categoria, priced at importe
        /// when it is not zero. Codes starting with '9' are left to ReadSpecialPlusAsync.
        /// </summary>
        public async Task<List<PLUVista?>> ReadPlusAsync(string plu, int queryType, string categoria, string importe, string mod = "0")
        {
            try
            {
                DataTable dt;
                switch (queryType)
                {
                    case 0:
                        // The trailing '%' makes this a prefix match, so "" returns every item and
                        // "12" matches "12", "120" and "12A"; any '%' or '_' inside plu keeps its
                        // LIKE meaning.
                        dt = await FillAsync(PluVistaSelect + "WHERE PdvPlu_Cve LIKE @plu AND PdvPlu_Cve NOT LIKE '9%' ORDER BY PdvPlu_Cve;", ("@plu", $"{plu}%"));
                        break;
                    case 1:
                        // Sub categories have no price, tax or modifier columns, so those
                        // properties keep their defaults after the JSON round trip; categoria
                        // holds the parent category.
                        dt = await FillAsync("SELECT RTRIM( PdvSub_Cve ) AS plu, RTRIM( PdvSub_NomL ) AS nombre_largo, RTRIM( PdvSub_NomC ) AS nombre_corto, RTRIM( PdvSub_Cat ) AS categoria FROM dbo.PdvSub ORDER BY PdvSub_Cve;");
                        break;
                    case 2:
                        // For categories, categoria carries PdvCat_Sup. ReadPresetsAsync looks
                        // categories up by their plu, which here is PdvCat_Cve.
                        dt = await FillAsync("SELECT RTRIM( PdvCat_Cve ) AS plu, RTRIM( PdvCat_NomL ) AS nombre_largo, RTRIM( PdvCat_NomC ) AS nombre_corto, RTRIM( PdvCat_Sup ) AS categoria FROM dbo.PdvCat ORDER BY PdvCat_Cve;");
                        break;
                    case 3:
                        dt = await FillAsync(PluVistaSelect + "WHERE PdvPlu_Cat = @cat AND PdvPlu_Cve NOT LIKE '9%' ORDER BY PdvPlu_Cve;", ("@cat", categoria));
                        break;
                    default:
                        // An unknown queryType gives an empty list rather than null, so a caller
                        // cannot tell it apart from a query that found nothing.
                        return new List<PLUVista?>();
                }

                // Json.NET writes the DataTable as an array of objects keyed by column alias, and
                // those objects are read back into PLUVista.
                List<PLUVista?> plus = JsonConvert.DeserializeObject<List<PLUVista?>>(JsonConvert.SerializeObject(dt)) ?? new();

                if (queryType == 0 || queryType == 3)
                {
                    // Modifier items are dropped unless mod is "1". ReadPresetsAsync passes "1" so
                    // that buttons pointing at modifier items still resolve.
                    if (mod != "1")
                        plus.RemoveAll(p => p!.modificador);

                    // The amount arrives in the current culture's format (decimal.ToString).
                    if (queryType == 3 && decimal.TryParse(importe, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal amount) && amount != 0)
                        plus.ForEach(p => p!.precio = amount);
                }

                return plus;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; callers must check for null.
                LogFailure("ReadPlusAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// The items whose code starts with '9': price adjustments, cashback and service fees.
        /// </summary>
        public async Task<List<PLUVista?>> ReadSpecialPlusAsync()
        {
            try
            {
                // No modifier filtering happens here, so special items flagged as modifiers are
                // included.
                DataTable dt = await FillAsync(PluVistaSelect + "WHERE PdvPlu_Cve LIKE '9%' ORDER BY PdvPlu_Cve;");

                return JsonConvert.DeserializeObject<List<PLUVista?>>(JsonConvert.SerializeObject(dt));
            }
            catch (Exception ex)
            {
                LogFailure("ReadSpecialPlusAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// The boards {id, descripcion}; every board when tableroId is "".
        /// </summary>
        public async Task<List<TableroVistaCatalogo?>> ReadPresetsCatalogAsync(string tableroId)
        {
            try
            {
                // A null or empty tableroId makes the first condition true for every row and
                // returns all boards; any other value returns that board or an empty list.
                DataTable dt = await FillAsync("SELECT RTRIM( PdvTbr_Cve ) AS id, RTRIM( PdvTbr_Des ) AS descripcion FROM dbo.PdvTbr WHERE @id = '' OR PdvTbr_Cve = @id ORDER BY PdvTbr_Cve;", ("@id", tableroId ?? ""));

                return JsonConvert.DeserializeObject<List<TableroVistaCatalogo?>>(JsonConvert.SerializeObject(dt));
            }
            catch (Exception ex)
            {
                LogFailure("ReadPresetsCatalogAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// Lays out tab 1 or 2 of a board. The tab's cuadro_config holds one size code a cell
        /// (TableroVistaProps: '0' single, '1' double horizontal, '2' double vertical, '3' double,
        /// 'e' covered by a neighbour's span), its cuadro_aspecto one occupancy code a cell ('1'
        /// occupied, '0' free); rows are separated by ','. An occupied cell shows the button whose
        /// number is its place in the tab counted row by row from 1. A board or tab without a
        /// layout gives an empty list.
        /// </summary>
        public async Task<List<ItemTableroVistaAndroid?>> ReadPresetsAsync(string tableroId, int tab)
        {
            try
            {
                var cells = new List<ItemTableroVistaAndroid?>();

                DataTable dtBoard = await FillAsync("SELECT RTRIM( PdvTbr_Cve ) AS id, RTRIM( PdvTbr_Des ) AS descripcion, PdvTbr_Cfg1, PdvTbr_Asp1, PdvTbr_Cfg2, PdvTbr_Asp2 FROM dbo.PdvTbr WHERE PdvTbr_Cve = @id;", ("@id", tableroId));
                // An unknown board id gives an empty list, not null.
                if (dtBoard.Rows.Count == 0)
                    return cells;

                DataRow board = dtBoard.Rows[0];
                // A tab of 2 reads the Cfg2 and Asp2 columns and any other value reads Cfg1 and
                // Asp1. Convert.ToString turns a DBNull column into "", so a board without a
                // layout produces no cells.
                var tablero = new TableroVista
                {
                    id = Convert.ToString(board["id"]) ?? "",
                    descripcion = Convert.ToString(board["descripcion"]) ?? "",
                    cuadro_config = Convert.ToString(board[tab == 2 ? "PdvTbr_Cfg2" : "PdvTbr_Cfg1"]) ?? "",
                    cuadro_aspecto = Convert.ToString(board[tab == 2 ? "PdvTbr_Asp2" : "PdvTbr_Asp1"]) ?? ""
                };

                // The tab number is passed as text because FillAsync binds every parameter as
                // VarChar.
                DataTable dtButtons = await FillAsync(@"SELECT PdvBot_Cve AS id, RTRIM( PdvBot_Tbr ) AS tablero_id, PdvBot_Bot AS boton, RTRIM( PdvBot_Plu ) AS plu_id,
	RTRIM( PdvBot_Nom ) AS nombre, RTRIM( PdvBot_Img ) AS img, RTRIM( PdvBot_Col ) AS color, PdvBot_LetBla AS letra_blanca, PdvBot_LetNeg AS letra_negrita, PdvBot_TamLet AS tamanio_letra
FROM dbo.PdvBot WHERE PdvBot_Tbr = @id AND PdvBot_Tab = @tab;", ("@id", tableroId), ("@tab", tab.ToString()));

                // A null from ReadPlusAsync is turned into an exception so the outer catch logs it
                // and returns null. ToDictionary also throws on a duplicate code, and that ends
                // the same way.
                var items = (await ReadPlusAsync("", 0, "", "", "1") ?? throw new InvalidOperationException("PdvPlu read failed")).ToDictionary(p => p!.plu ?? "");
                var categories = (await ReadPlusAsync("", 2, "", "", "0") ?? throw new InvalidOperationException("PdvCat read failed")).ToDictionary(c => c!.plu ?? "");

                // For example, cuadro_config "1e0,000" gives two rows of three columns. In row 0,
                // cell 0 spans two columns, cell 1 is skipped as covered, and cell 2 is single.
                string[] sizeRows = tablero.cuadro_config.Split(',', StringSplitOptions.RemoveEmptyEntries);
                string[] occupancyRows = tablero.cuadro_aspecto.Split(',', StringSplitOptions.RemoveEmptyEntries);
                // The width used for button numbering comes from the first row only, so rows of
                // another length shift the numbers of the cells after them.
                int columns = sizeRows.Length == 0 ? 0 : sizeRows[0].Trim().Length;

                for (int r = 0; r < sizeRows.Length; r++)
                {
                    string sizes = sizeRows[r].Trim();
                    // A row missing from cuadro_aspecto is treated as entirely free.
                    string occupancy = r < occupancyRows.Length ? occupancyRows[r].Trim() : "";

                    for (int c = 0; c < sizes.Length; c++)
                    {
                        char size = sizes[c];
                        // A covered cell yields no entry; the neighbour's span fills it.
                        if (size == TableroVistaProps.CUADRO_EXTENSION)
                            continue;

                        // Code '3' sets both spans to 2, for a two-by-two cell; '1' widens only
                        // the columns and '2' only the rows.
                        int rowSpan = size == TableroVistaProps.CUADRO_DOBLE_VERTICAL || size == TableroVistaProps.CUADRO_DOBLE ? 2 : 1;
                        int columnSpan = size == TableroVistaProps.CUADRO_DOBLE_HORIZONTAL || size == TableroVistaProps.CUADRO_DOBLE ? 2 : 1;

                        // view_type is the character distance of the size code from
                        // CUADRO_SENCILLO.
                        var cell = new ItemTableroVistaAndroid
                        {
                            row = r,
                            column = c,
                            row_span = rowSpan,
                            column_span = columnSpan,
                            row_weight = rowSpan,
                            column_weight = columnSpan,
                            view_type = size - TableroVistaProps.CUADRO_SENCILLO,
                            color_image = ColorEnum.SIN_COLOR
                        };

                        // Buttons are numbered row by row from 1. In the three-column example, row
                        // 1, column 2 is button 1*3+2+1 = 6.
                        string boton = (r * columns + c + 1).ToString();
                        // The button row is found by a linear scan that compares its number as
                        // text. A cell marked occupied with no matching row stays empty, with
                        // has_item unset.
                        DataRow? button = c < occupancy.Length && occupancy[c] == TableroVistaProps.CUADRO_OCUPADO
                            ? dtButtons.Rows.Cast<DataRow>().FirstOrDefault(b => Convert.ToString(b["boton"]) == boton)
                            : null;

                        if (button != null)
                        {
                            string pluId = Convert.ToString(button["plu_id"]) ?? "";
                            // A missing item or category leaves its variable null, and plu_vista
                            // and categoria_plu then receive null.
                            items.TryGetValue(pluId, out PLUVista? pluVista);
                            PLUVista? categoria = null;
                            if (pluVista?.categoria != null)
                                categories.TryGetValue(pluVista.categoria, out categoria);

                            // A colour named IMAGEN maps to null: the button shows its image.
                            string colorName = (Convert.ToString(button["color"]) ?? "").ToUpperInvariant();
                            // The upper-cased colour name is looked up as a field of ColorEnum by
                            // reflection. An unknown name falls back to SIN_COLOR, and a field
                            // whose value is not a string throws in the cast and is caught below.
                            var colorField = typeof(ColorEnum).GetField(colorName);
                            string? color = colorField == null ? ColorEnum.SIN_COLOR : (string?)colorField.GetValue(null);

                            var item = new ItemTableroVista
                            {
                                id = Convert.ToString(button["id"]) ?? "",
                                tablero_id = Convert.ToString(button["tablero_id"]) ?? "",
                                boton = boton,
                                plu_id = pluId,
                                nombre = Convert.ToString(button["nombre"]) ?? "",
                                img = Convert.ToString(button["img"]) ?? "",
                                nombre_largo = pluVista?.nombre_largo ?? "",
                                nombre_corto = pluVista?.nombre_corto ?? "",
                                letra_blanca = Convert.ToInt32(button["letra_blanca"] is DBNull ? 0 : button["letra_blanca"]),
                                letra_negrita = Convert.ToInt32(button["letra_negrita"] is DBNull ? 0 : button["letra_negrita"]),
                                tamanio_letra = Convert.ToInt32(button["tamanio_letra"] is DBNull ? 0 : button["tamanio_letra"]),
                                plu_vista = pluVista!,
                                categoria_plu = categoria!,
                                imagen = color == ColorEnum.IMAGEN
                            };

                            cell.has_item = true;
                            cell.item_aspecto = item;
                            // Image buttons pass their img value as color_image; all others pass
                            // the colour value.
                            cell.color_image = item.imagen ? item.img : color!;
                            // Any non-zero flag from the database counts as true.
                            cell.letra_blanca = item.letra_blanca != 0;
                            cell.letra_negrita = item.letra_negrita != 0;
                            cell.tamanio_letra = item.tamanio_letra;
                        }

                        cells.Add(cell);
                    }
                }

                return cells;
            }
            catch (Exception ex)
            {
                LogFailure("ReadPresetsAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// Runs one query with its VarChar parameters on the point-of-sale database.
        /// </summary>
        private async Task<DataTable> FillAsync(string sql, params (string name, string value)[] parameters)
        {
            DataTable dt = new DataTable();
            // Trailing semicolons are trimmed before Database is appended, so "Server=x;" becomes
            // "Server=x;Database=" followed by PdvDbName.
            string con = _contextService.MsSqlConn.TrimEnd(';') + ";" + "Database=" + _contextService.PdvDbName;

            // Each call opens its own connection and disposes of it after the fill.
            // SqlDataAdapter.Fill opens and closes a connection that starts out closed.
            await using (var connection = new SqlConnection(con))
            await using (var command = new SqlCommand(sql, connection))
            {
                command.CommandType = CommandType.Text;
                foreach (var (name, value) in parameters)
                    command.Parameters.Add(name, SqlDbType.VarChar).Value = value;

                using (SqlDataAdapter sda = new SqlDataAdapter(command))
                {
                    // Fill is synchronous, so Task.Run moves it off the awaiting caller's thread.
                    await Task.Run(() => sda.Fill(dt));
                }
            }

            return dt;
        }

        private void LogFailure(string method, Exception ex)
        {
            // The exception itself and its message are both logged, together with the request's
            // session id, ip and path.
            _logger.LogCritical(ex, "{method} - {ex} -- SessionID: {guid} ip: {ip} path: {path}", method, ex.Message, _contextService.Guid, _contextService.Ip, _contextService.Path);
        }
    }
}
