/*
 * Writes an online order ticket into a point-of-sale SQL Server database as one account with its
 * item, payment and kitchen rows. SaveOnlineOrderAsync reads a schema version, merges the customer
 * through InsertUpdateClient, then hands the ticket to InsertOrder. InsertOrder loads the plu,
 * emp, pos and prm catalogs through CatDataTable, validates the server and cashier, and takes
 * folios from two stored procedures. It then inserts PdvCta, PdvCdx, PdvPag, PdvCdxTab and
 * PdvCtaTab rows in that order. Results come back through the fields msg, status and folioTicket,
 * and lookups read the indexes CatDataTable fills, so the catalogs must load before any lookup.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VallaRix.Interfaces;
using VallaRix.Models;
using LordaTec_SiePdv_Online_Orders_PublicVariables;
using LordaTec_SiePdv_Online_Orders_PublicVariables.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace VallaRix.Services
{
    /// <summary>
    /// Keeps per-call results and catalog indexes in instance fields rather than locals. Two orders
    /// processed at the same time on one instance would overwrite each other's msg, status,
    /// folioTicket and indexes, and the response built by SaveOnlineOrderAsync reads whatever
    /// InsertOrder left there.
    /// </summary>
    public class OrdersOnlineOrders : IOrdersOnlineOrders
    {
        private readonly ILogger<OrdersOnlineOrders> _logger;
        private readonly IConfiguration _configuration;
        private readonly PublicVariables _publicVariables;
        private readonly IContextService _contextService;

        /// <summary>
        /// Result code of the latest InsertOrder call. Validation failures set 400, database stage
        /// failures set 500, and a completed order sets 200; `new()` on an int starts it at 0.
        /// </summary>
        private int status = new();
        /// <summary>
        /// Spanish result text paired with status, copied into OrderResponse.Msg by
        /// SaveOnlineOrderAsync on both the failure and success paths.
        /// </summary>
        private string msg = "";
        /// <summary>
        /// Reset to an empty string at the start of each InsertOrder and set to the padded account
        /// folio only when InsertOrder reaches its success branch, so a failed call never reports a
        /// folio.
        /// </summary>
        private string? folioTicket = "";
        /// <summary>
        /// The PLU catalog index. CatDataTable replaces it after a successful read of PdvPlu, and
        /// lookups use the PLU code as key. If a read fails, the earlier dictionary stays, which is
        /// empty on a fresh instance.
        /// </summary>
        private Dictionary<string, DataRow> idxPlu = new Dictionary<string, DataRow>();
        /// <summary>
        /// The POS catalog index, replaced after a successful read of PdvPos. InsertOrder looks up
        /// the configured Pos key in it to find the location column.
        /// </summary>
        private Dictionary<string, DataRow> idxPos = new Dictionary<string, DataRow>();
        /// <summary>
        /// The employee catalog index, replaced after a successful read of PdvEmp. Both the server
        /// and the cashier codes must be keys here, or InsertOrder stops with a 400.
        /// </summary>
        private Dictionary<string, DataRow> idxEmp = new Dictionary<string, DataRow>();

        public OrdersOnlineOrders(ILogger<OrdersOnlineOrders> logger, IConfiguration configuration, PublicVariables publicVariables, IContextService contextService)
        {
            _logger = logger;
            _configuration = configuration;
            _publicVariables = publicVariables;
            _contextService = contextService;
        }

        /// <summary>
        /// Entry point for one ticket. Every failure path except an exception returns an
        /// OrderResponse whose Status and Msg describe the failure. An exception anywhere in the
        /// sequence returns null instead, so callers must handle a null response.
        /// </summary>
        public async Task<OrderResponse> SaveOnlineOrderAsync(OrderTicket orderTicket)
        {
            // Status starts at 500, so the early return after a failed customer merge reports 500
            // without setting it explicitly.
            OrderResponse orderResponse = new OrderResponse
            {
                Status = 500,
                Time = DateTime.Now
            };

            // The request context values are captured once and used only to tag the log entries
            // written by this method.
            string? path = _contextService.Path;
            string? guid = _contextService.Guid;
            string? ip = _contextService.Ip;

            try
            {

                // ReadBDVersion returns 0 when the version read fails. InsertOrder then uses the
                // column lists that leave out PdvCta_IepsCalc, PdvCta_DscCalc and PdvCdx_IepsCalc.
                int version = await ReadBDVersion();

                // Only the first client of the ticket is merged into PdvCli. A null or empty
                // Client list throws here, and the catch below turns that into a null response.
                if (!await InsertUpdateClient(orderTicket.Client[0]))
                {
                    orderResponse.Msg = "Error al capturar/actualizar cliente";
                    return orderResponse;
                }

                // On failure, InsertOrder has already written its message and code (400 or 500)
                // into the msg and status fields, and they are copied into the response as they
                // are.
                if (!await InsertOrder(orderTicket, version))
                {
                    orderResponse.Msg = msg;
                    orderResponse.Status = status;
                    return orderResponse;
                }

                // On success, status is 200 and Folio is the six-digit padded account folio from
                // sp_FolioCta, for example 42 becomes "000042".
                orderResponse.Msg = msg;
                orderResponse.Status = status;
                orderResponse.Order = orderTicket.Order;
                orderResponse.Folio = folioTicket;

            }
            catch (Exception ex)
            {
                // Logs the full exception with the order id and context, then returns null rather
                // than a response object.
                _logger.LogCritical(ex, "SaveOnlineOrderAsync - {order} {ex} -- SessionID: {guid} ip: {ip} path: {path}", orderTicket.Order, ex.Message, guid, ip, path);
                return null;
            }

            return orderResponse;

        }




        /// <summary>
        /// Builds and stores one account. Validation failures return false with status 400 before
        /// any row is written, although the customer merge has already happened by then. From
        /// sp_FolioCta onward, each stage opens its own connection, so rows written by an earlier
        /// stage remain when a later stage returns false. Failures in the PdvCdxTab and PdvCtaTab
        /// stages are only logged, and the method still returns true.
        /// </summary>
        private async Task<bool> InsertOrder(OrderTicket orderTicket, int version)
        {
            #region variables
            string? path = _contextService.Path;
            string? guid = _contextService.Guid;
            string? ip = _contextService.Ip;

            try
            {
                // Trailing semicolons are stripped from the base connection string before
                // ";Database=" and the POS database name are appended. A base string ending in ";"
                // or ";;" therefore produces no empty segment. The same pattern is repeated in
                // every method that connects.
                string cnnPdv = $"{_contextService.MsSqlConn?.TrimEnd(';')};" +
                            $"Database={_contextService.PdvDbName}";

                var plus = orderTicket.Plus;
                var payments = orderTicket.Payments;
                var clients = orderTicket.Client;
                // The payment and client lists become DataTables whose columns are named after the
                // model properties. The payments table feeds both the Compute sums and the PdvPag
                // loop below.
                DataTable orderPayments = ListOfToDatatable(payments);
                DataTable orderClients = ListOfToDatatable(clients);


                //Lectura Catalogos
                DataTable dtPlu = await CatDataTable("plu");
                // These catalog reads must come before the validations below, because they fill
                // idxEmp, idxPos and idxPlu as a side effect. The prm table is read directly for
                // PdvPrm_Iva, PdvPrm_VecPdv and PdvPrm_Tca.
                DataTable dtEmp = await CatDataTable("emp");
                DataTable dtPos = await CatDataTable("pos");
                DataTable dtPrm = await CatDataTable("prm");

                //Variables locales
                DateTime fec = DateTime.Now;
                // One timestamp, fec, supplies both the HH:mm text and the date written to PdvCta,
                // PdvCdx and PdvPag, so all rows of the order share the same values.
                string hor = fec.ToString("HH:mm");
                // Pos may be null when the key is missing. Server, Cashier, OrderPrefix and
                // RemotePrintersSalesType fall back to empty strings.
                string? pos = _configuration["Pos"];
                string server = _configuration["Server"] ?? "";
                string cashier = _configuration["Cashier"] ?? "";
                string prefix = _configuration["OrderPrefix"] ?? "";
                string remotePrintersSalesType = _configuration["RemotePrintersSalesType"] ?? "";
                // Convert.ToBoolean and Convert.ToInt32 return false and 0 for a missing key. A
                // present value that does not parse throws, which ends in the outer catch with
                // "Error al capturar orden".
                bool showPaymentId = Convert.ToBoolean(_configuration["PaymentsId"]);
                // RegisterPayment controls cashier validation, the account totals, three extra
                // PdvCta columns and whether any PdvPag rows are written.
                bool regPayment = Convert.ToBoolean(_configuration["RegisterPayment"]);
                int salesTyp = Convert.ToInt32(_configuration["SalesType"]);

                string? order = orderTicket.Order;
                // Fixed values written into the rows of this order. For example, per and not
                // become PdvCta_Per and PdvCta_Not and are repeated as strings in PdvCtaTab, and
                // staWeb marks PdvCta_StaWeb as 1.
                int per = 1;
                int not = 1;
                int staWeb = 1;
                string serverCla = "8";
                string pdvCta = "";
                string client = string.Empty;
                string location = "1";
                string abi = string.Empty;
                string sta = "0";
                int env = 1;
                string numImp = "1";
                string epo = string.Empty;
                string staAbi = "1";
                string ctaPtr = "";
                int fol = 0;
                string folString = "000000";
                // Eleven slots are allocated, but only indexes 1 to 9 are filled by the payment
                // loop below, one per PdvCta_91 to PdvCta_99 column.
                decimal[] decLbl = new decimal[11];
                decimal decSub, decIva, decCredits, decChange, decPb, decPc, decPd, decPe, decPf, decPg, decPh, decPi, decPj, decPdm, decPdt, decPm, decPn, decPk, decPl, decPp, decPq, decPr, decPs, decTca;
                object objValue;
                DataRow? row;
                PluOrder plu;
                DateTime feh = DateTime.Now;
                // Day of the month as an integer, for example the 7th gives 7, stored in
                // PdvCta_Dia.
                int day = Convert.ToInt32(feh.ToString("dd"));
                int salesType;

                // A ticket SalesType overrides the configured one. For example, "3" gives 3. A
                // value that does not parse leaves 0 because TryParse fails, and a null SalesType
                // uses the SalesType setting. The number goes to PdvCta_Tip and PdvCtaTab_Tip, and
                // its text form goes to PdvCta_TipVxt.
                if (orderTicket.SalesType != null)
                    int.TryParse(orderTicket.SalesType.ToString(), out salesType);
                else
                    salesType = salesTyp;

                string salesTypeString = salesType.ToString();

                int hom = 1;
                string fwd = "0";
                string note = "1";
                string staEsEfe = "0";
                string numPro = "";
                string prmVecPdv = Microsoft.VisualBasic.Strings.StrDup(250, "0");
                string staTab = "0";
                int cmdFol = 0;
                decimal decPro = new();
                // Cleared here so folioTicket never holds the previous order's folio while this
                // order is being processed.
                folioTicket = "";

                #endregion

                //Validadción de selecciones
                if (orderTicket.Plus == null || orderTicket.Plus.Count == 0)
                {
                    // An order with a null or empty Plus list is rejected with 400 before any
                    // folio is taken or any row is written.
                    msg = "Cuenta sin PLUS!";
                    status = 400;
                    _logger.LogWarning("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                    return false;
                }

                #region Validaciones
                // A server code on the ticket replaces the configured Server.
                if (orderTicket.Server != null)
                {
                    server = orderTicket.Server;
                }

                // The server must be a key of idxEmp. With no server on the ticket and an empty
                // Server setting, the lookup uses "" and fails with the message "Mesero  no se
                // encuentra".
                if (server == null || !idxEmp.TryGetValue(server, out row))
                {
                    msg = $"Mesero {server} no se encuentra";
                    status = 400;
                    _logger.LogWarning("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                    return false;
                }
                // Column 4 of the matched employee row becomes PdvCta_Cla. A DBNull cell yields an
                // empty string rather than the "8" default, because DBNull.ToString returns "".
                if (idxEmp.TryGetValue(server, out row))
                {
                    serverCla = row?[4].ToString() ?? "8";
                }

                // The cashier is checked only when payments are registered. Without registration,
                // cashier is not written anywhere, since both PdvCta_Caj and the PdvPag rows
                // depend on RegisterPayment.
                if (regPayment == true)
                {
                    if (orderTicket.Cashier != null)
                    {
                        cashier = orderTicket.Cashier;
                    }
                    if (cashier == null || !idxEmp.TryGetValue(cashier, out row))
                    {
                        msg = $"Cajero {cashier} no se encuentra";
                        status = 400;
                        _logger.LogWarning("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                        return false;
                    }
                }
                #endregion

                #region sp_FolioCta
                try
                {
                    // sp_FolioCta returns the account folio. The scalar is turned into text and
                    // left-padded to six digits, so 42 becomes "000042" while 1234567 stays
                    // unchanged. A null or DBNull result becomes "" and then "000000".
                    string sqlQuery = "EXEC dbo.sp_FolioCta";
                    await using (var conn = new SqlConnection(cnnPdv))
                    await using (var comm = new SqlCommand(sqlQuery, conn))
                    {
                        comm.CommandType = CommandType.Text;
                        await conn.OpenAsync();

                        pdvCta = Convert.ToString(comm.ExecuteScalar());
                        pdvCta = pdvCta?.PadLeft(6, '0');
                    }
                }
                catch (Exception ex)
                {
                    // A folio failure stops the order with 500 before PdvCta is written, so
                    // nothing but the customer merge has happened yet.
                    msg = "Error al generar autocuenta";
                    status = 500;
                    _logger.LogCritical("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                    return false;
                }

                // The ClientId of the last client row wins. This is the ticket's value as given,
                // not the 12-character padded key that InsertUpdateClient writes to PdvCli.
                foreach (DataRow clientRow in orderClients.Rows)
                {
                    if (clientRow.Table.Columns.Contains("ClientId"))
                    {
                        client = Convert.ToString(clientRow["ClientId"]) ?? "";
                    }
                }
                #endregion

                #region Calculo Totales
                // The ticket's own totals are the starting point. Sub-item amounts are added to
                // decSub and decIva further down.
                decSub = orderTicket.SubTotal;
                decIva = orderTicket.Tax;
                decCredits = orderTicket.Credits;
                decChange = orderTicket.Change;

                // Column 5 of the configured POS row becomes the location, default "1". A null Pos
                // setting makes TryGetValue throw ArgumentNullException, which ends in the outer
                // catch.
                if (idxPos.TryGetValue(pos, out row))
                {
                    location = row?[5].ToString() ?? "1";
                }
                #endregion

                #region Variables para insert PdvCta
                feh = DateTime.Now;
                // abi is the current HH:mm time, written to PdvCta_Hrc when payments are
                // registered. epo joins the OrderPrefix setting and the client id with a space, so
                // "WEB" and "A17" give "WEB A17" for PdvCta_NomCta.
                abi = $"{feh.ToString("HH:mm")}";
                epo = $"{prefix} {client}";
                // Only an OpenStatus of exactly "1" sets staAbi to "0". Any other value, including
                // null, keeps "1". The value goes to PdvCta_StaAbi and to every PdvCdx_StaAbi.
                if (orderTicket.OpenStatus == "1")
                {
                    staAbi = "0";
                }
                #endregion

                #region Crear Plu's de referencia
                //Se agregan PLUS de referencia
                plu = new()
                {
                    Plu = "88992",
                    Quantity = 999996,
                    UnitPrice = decimal.Zero,
                    SubTotal = decimal.Zero,
                    Tax = decimal.Zero,
                    TaxTable = "0"
                };
                // Reference lines are appended to the caller's own Plus list, so they take part in
                // the sums, the PdvCdx loop and the kitchen loop, which skips them. Their amounts
                // are zero, so totals do not change. Their Quantity holds a code that the PdvCdx
                // loop reads to choose the line text.
                orderTicket.Plus.Add(plu);
                // With PaymentsId enabled, two more reference lines follow the order line,
                // producing the "*Folio Pago" text and the payment transaction id text.
                if (showPaymentId)
                {
                    plu = new()
                    {
                        Plu = "88992",
                        Quantity = 999998,
                        UnitPrice = decimal.Zero,
                        SubTotal = decimal.Zero,
                        Tax = decimal.Zero,
                        TaxTable = "0"
                    };
                    orderTicket.Plus.Add(plu);

                    plu = new()
                    {
                        Plu = "88992",
                        Quantity = 999999,
                        UnitPrice = decimal.Zero,
                        SubTotal = decimal.Zero,
                        Tax = decimal.Zero,
                        TaxTable = "0"
                    };
                    orderTicket.Plus.Add(plu);
                }

                // For i from 1 to 9, this sums UnitPrice over the payments whose PLU starts with
                // "9" followed by i. For example, payments "9101" for 100 and "9150" for 50 give
                // decLbl[1] = 150. When nothing matches, Compute returns DBNull and the slot stays
                // 0.
                for (int i = 1; i <= 9; i++)
                {
                    objValue = orderPayments.Compute("Sum(UnitPrice)", $"PLU like '9{i}%'");
                    if (objValue is DBNull)
                    {
                        decLbl[i] += decimal.Zero;
                    }
                    else
                    {
                        decLbl[i] += Convert.ToDecimal(objValue);
                    }
                }

                // decPb to decPj carry the nine payment sums into PdvCta_91 to PdvCta_99 in the
                // same order.
                decPb = decLbl[1];
                decPc = decLbl[2];
                decPd = decLbl[3];
                decPe = decLbl[4];
                decPf = decLbl[5];
                decPg = decLbl[6];
                decPh = decLbl[7];
                decPi = decLbl[8];
                decPj = decLbl[9];
                // Account-level amount and tax start as the sums over the top-level lines,
                // including the zero-amount reference lines added above.
                decPm = orderTicket.Plus.Sum(plus => plus.SubTotal);
                decPn = orderTicket.Plus.Sum(plus => plus.Tax);
                // Each sub-item's subtotal and tax are added to both the PdvCta amount pair and
                // the ticket totals. For example, a line with subtotal 100 and tax 16 plus a
                // sub-item with 10 and 1.6, on a ticket with SubTotal 100 and Tax 16, gives decPm
                // = decSub = 110 and decPn = decIva = 17.6.
                foreach (PluOrder newPlu in orderTicket.Plus)
                {
                    if (newPlu.SubPlus != null && newPlu.SubPlus.Count > 0)
                    {
                        decPm += newPlu.SubPlus.Sum(plus => plus.SubTotal);
                    }

                    if (newPlu.SubPlus != null && newPlu.SubPlus.Count > 0)
                    {
                        decPn += newPlu.SubPlus.Sum(plus => plus.Tax);
                    }

                    if (newPlu.SubPlus != null && newPlu.SubPlus.Count > 0)
                    {
                        decSub += newPlu.SubPlus.Sum(plus => plus.SubTotal);
                    }

                    if (newPlu.SubPlus != null && newPlu.SubPlus.Count > 0)
                    {
                        decIva += newPlu.SubPlus.Sum(plus => plus.Tax);
                    }
                }

                decPdm = decimal.Zero;
                decPk = decimal.Zero;
                decPl = decimal.Zero;
                decTca = decimal.Zero;

                // Every PdvPrm row overwrites the three values, so the last row returned wins. A
                // missing column keeps the default, and a DBNull in PdvPrm_Iva or PdvPrm_Tca makes
                // Convert.ToDecimal throw into the outer catch.
                foreach (DataRow prmRow in dtPrm.Rows)
                {
                    if (prmRow.Table.Columns.Contains("PdvPrm_Iva"))
                    {
                        decPdm = Convert.ToDecimal(prmRow["PdvPrm_Iva"]);
                    }
                    if (prmRow.Table.Columns.Contains("PdvPrm_VecPdv"))
                    {
                        prmVecPdv = Convert.ToString(prmRow["PdvPrm_VecPdv"]) ?? "";
                    }
                    if (prmRow.Table.Columns.Contains("PdvPrm_Tca"))
                    {
                        decTca = Convert.ToDecimal(prmRow["PdvPrm_Tca"]);
                    }
                }

                try
                {
                    bool taxInc = (prmVecPdv.Substring(37, 1) != "1");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("InsertOrder - {order} taxInc -- SessionID: {guid} ip: {ip} path: {path}", order, guid, ip, path);
                }


                try
                {
                    // The percentage becomes a fraction, and decPdm keeps that fraction for the
                    // per-line calculation in the PdvCdx loop. With PdvPrm_Iva 16, decPdm is 0.16.
                    // For decPm 100 and decPn 16, decPk = 116 / 1.16 = 100 and decPl = 16. A zero
                    // divisor is caught here, leaving decPk and decPl at zero.
                    decPdm /= 100;
                    decPk = (decPm + decPn) / (1 + decPdm);
                    decPl = decPk * decPdm;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("InsertOrder - {order} decPdvPrm_Iva -- SessionID: {guid} ip: {ip} path: {path}", order, guid, ip, path);
                }

                // Without payment registration, the account is stored with zero totals, zero folio
                // and zero payment sums. decPm and decPn are not cleared because the PdvCdx loop
                // reassigns them for every line.
                if (regPayment == false)
                {
                    decSub = default;
                    decIva = default;
                    decCredits = default;
                    decChange = default;
                    fol = 0;
                    decPro = default;
                    decPb = default;
                    decPc = default;
                    decPd = default;
                    decPe = default;
                    decPf = default;
                    decPg = default;
                    decPh = default;
                    decPi = default;
                    decPj = default;
                    decPk = default;
                    decPl = default;
                }
                #endregion

                #region Crear cuenta
                //Crear cuenta
                try
                {
                    string colDelCtaIepsCalc = string.Empty;
                    string parDelCtaIepsCalc = string.Empty;

                    // Schema versions of 46 or more get two extra PdvCta columns, always written
                    // as 0. The column list and the parameter list must grow together, or the
                    // INSERT would not match its values.
                    if (version >= 46)
                    {
                        colDelCtaIepsCalc = ", PdvCta_IepsCalc" +
                                            ", PdvCta_DscCalc";
                        parDelCtaIepsCalc = ", @PdvCta_IepsCalc" +
                                            ", @PdvCta_DscCalc";
                    }

                    // The cashier, the open time and the text folio columns exist in the INSERT
                    // only when payments are registered. The matching parameters are added further
                    // down under the same condition.
                    if (regPayment)
                    {
                        colDelCtaIepsCalc += ", PdvCta_Caj" +
                                            ", PdvCta_Hrc" +
                                            ", PdvCta_FolTxt";
                        parDelCtaIepsCalc += ", @PdvCta_Caj" +
                                            ", @PdvCta_Hrc" +
                                            ", @PdvCta_FolTxt";
                    }

                    // The trailing SELECT SCOPE_IDENTITY() makes ExecuteScalar return the new
                    // account's identity. That value links every PdvCdx and PdvPag row to this
                    // account through their _Ptr columns.
                    string sqlQuery = "INSERT INTO PdvCta (PdvCta_Hor, PdvCta_Fec, PdvCta_Pos, PdvCta_Cta, PdvCta_Per, PdvCta_Not, PdvCta_Abr, PdvCta_Cla, PdvCta_Cli, PdvCta_Sub," +
                                    " PdvCta_Iva, PdvCta_Cre, PdvCta_Cam, PdvCta_Fol, PdvCta_Loc, PdvCta_Sta, PdvCta_Env, PdvCta_NomCta, PdvCta_NumImp, PdvCta_TipVxt, PdvCta_StaAbi, PdvCta_Pro, PdvCta_91, " +
                                    "PdvCta_92, PdvCta_93, PdvCta_94, PdvCta_95, PdvCta_96, PdvCta_97, PdvCta_98, PdvCta_99, PdvCta_Dia, PdvCta_Tip, PdvCta_Hom, PdvCta_Fwd, PdvCta_Nota, PdvCta_StaEsEfe," +
                                    " PdvCta_SubCalc, PdvCta_IvaCalc, PdvCta_StaWeb" + colDelCtaIepsCalc + ") " +
                                    " VALUES (@PdvCta_Hor, @PdvCta_Fec, @PdvCta_Pos, @PdvCta_Cta, @PdvCta_Per, @PdvCta_Not, @PdvCta_Abr, @PdvCta_Cla, @PdvCta_Cli, @PdvCta_Sub, @PdvCta_Iva," +
                                    "@PdvCta_Cre, @PdvCta_Cam, @PdvCta_Fol, @PdvCta_Loc, @PdvCta_Sta, @PdvCta_Env, @PdvCta_NomCta, @PdvCta_NumImp, @PdvCta_TipVxt, @PdvCta_StaAbi, @PdvCta_Pro, @PdvCta_91, " +
                                    "@PdvCta_92, @PdvCta_93, @PdvCta_94, @PdvCta_95, @PdvCta_96, @PdvCta_97, @PdvCta_98, @PdvCta_99,  @PdvCta_Dia, @PdvCta_Tip, @PdvCta_Hom, @PdvCta_Fwd," +
                                    " @PdvCta_Nota, @PdvCta_StaEsEfe, @PdvCta_SubCalc, @PdvCta_IvaCalc, @PdvCta_StaWeb" + parDelCtaIepsCalc + "); SELECT SCOPE_IDENTITY() ;";

                    await using (var conn = new SqlConnection(cnnPdv))
                    await using (var comm = new SqlCommand())
                    {
                        comm.Connection = conn;
                        comm.CommandType = CommandType.Text;
                        comm.CommandText = sqlQuery;

                        // Each named parameter must match a placeholder in the assembled text.
                        // Values come from the validated server, the padded folio, the computed
                        // totals and the fixed defaults above.
                        comm.Parameters.Add("@PdvCta_Hor", SqlDbType.Char).Value = hor;
                        comm.Parameters.Add("@PdvCta_Fec", SqlDbType.DateTime).Value = fec;
                        comm.Parameters.Add("@PdvCta_Pos", SqlDbType.Char).Value = pos;
                        comm.Parameters.Add("@PdvCta_Cta", SqlDbType.Char).Value = pdvCta;
                        comm.Parameters.Add("@PdvCta_Per", SqlDbType.Int).Value = per;
                        comm.Parameters.Add("@PdvCta_Not", SqlDbType.Int).Value = not;
                        comm.Parameters.Add("@PdvCta_Abr", SqlDbType.Char).Value = server;
                        comm.Parameters.Add("@PdvCta_Cla", SqlDbType.Char).Value = serverCla;
                        comm.Parameters.Add("@PdvCta_Cli", SqlDbType.Char).Value = client;
                        comm.Parameters.Add("@PdvCta_Sub", SqlDbType.Decimal).Value = decSub;
                        comm.Parameters.Add("@PdvCta_Iva", SqlDbType.Decimal).Value = decIva;
                        comm.Parameters.Add("@PdvCta_Cre", SqlDbType.Decimal).Value = decCredits;
                        comm.Parameters.Add("@PdvCta_Cam", SqlDbType.Decimal).Value = decChange;
                        comm.Parameters.Add("@PdvCta_Fol", SqlDbType.Int).Value = fol;
                        comm.Parameters.Add("@PdvCta_Loc", SqlDbType.Char).Value = location;
                        comm.Parameters.Add("@PdvCta_Sta", SqlDbType.Char).Value = sta;
                        comm.Parameters.Add("@PdvCta_Env", SqlDbType.Int).Value = env;
                        comm.Parameters.Add("@PdvCta_NomCta", SqlDbType.Char).Value = epo;
                        comm.Parameters.Add("@PdvCta_NumImp", SqlDbType.Int).Value = numImp;
                        comm.Parameters.Add("@PdvCta_TipVxt", SqlDbType.Char).Value = salesTypeString;
                        comm.Parameters.Add("@PdvCta_StaAbi", SqlDbType.Char).Value = staAbi;
                        comm.Parameters.Add("@PdvCta_Pro", SqlDbType.Decimal).Value = decPro;
                        comm.Parameters.Add("@PdvCta_91", SqlDbType.Decimal).Value = decPb;
                        comm.Parameters.Add("@PdvCta_92", SqlDbType.Decimal).Value = decPc;
                        comm.Parameters.Add("@PdvCta_93", SqlDbType.Decimal).Value = decPd;
                        comm.Parameters.Add("@PdvCta_94", SqlDbType.Decimal).Value = decPe;
                        comm.Parameters.Add("@PdvCta_95", SqlDbType.Decimal).Value = decPf;
                        comm.Parameters.Add("@PdvCta_96", SqlDbType.Decimal).Value = decPg;
                        comm.Parameters.Add("@PdvCta_97", SqlDbType.Decimal).Value = decPh;
                        comm.Parameters.Add("@PdvCta_98", SqlDbType.Decimal).Value = decPi;
                        comm.Parameters.Add("@PdvCta_99", SqlDbType.Decimal).Value = decPj;
                        comm.Parameters.Add("@PdvCta_Dia", SqlDbType.Int).Value = day;
                        comm.Parameters.Add("@PdvCta_Tip", SqlDbType.Int).Value = salesType;
                        comm.Parameters.Add("@PdvCta_Hom", SqlDbType.Int).Value = hom;
                        comm.Parameters.Add("@PdvCta_Fwd", SqlDbType.Char).Value = fwd;
                        comm.Parameters.Add("@PdvCta_Nota", SqlDbType.Char).Value = note;
                        comm.Parameters.Add("@PdvCta_StaEsEfe", SqlDbType.Char).Value = staEsEfe;
                        comm.Parameters.Add("@PdvCta_NumPro", SqlDbType.Char).Value = numPro;
                        comm.Parameters.Add("@PdvCta_SubCalc", SqlDbType.Decimal).Value = decPk;
                        comm.Parameters.Add("@PdvCta_IvaCalc", SqlDbType.Decimal).Value = decPl;
                        comm.Parameters.Add("@PdvCta_StaWeb", SqlDbType.Int).Value = staWeb;

                        // These three parameters correspond to the column names appended earlier
                        // under the same regPayment test. Both places must keep the same
                        // condition.
                        if (regPayment)
                        {
                            comm.Parameters.Add("@PdvCta_FolTxt", SqlDbType.Char).Value = folString;
                            comm.Parameters.Add("@PdvCta_Hrc", SqlDbType.Char).Value = abi;
                            comm.Parameters.Add("@PdvCta_Caj", SqlDbType.Char).Value = cashier;
                        }

                        // These parameters match the version 46 columns added to the INSERT under
                        // the same version test.
                        if (version >= 46)
                        {
                            comm.Parameters.Add("@PdvCta_IepsCalc", SqlDbType.Decimal).Value = 0;
                            comm.Parameters.Add("@PdvCta_DscCalc", SqlDbType.Decimal).Value = 0;
                        }

                        await conn.OpenAsync();
                        // ctaPtr holds the identity as a string. The Int parameters below convert it
                        // when the command runs.
                        ctaPtr = Convert.ToString(comm.ExecuteScalar());
                        // The parameter collection is cleared after the insert before the command
                        // is disposed with its connection.
                        comm.Parameters.Clear();
                    }
                }
                catch (Exception ex)
                {
                    // A PdvCta failure returns 500 after only the folio has been consumed. No item
                    // or payment rows exist yet.
                    msg = "Error al capturar cuenta";
                    status = 500;
                    _logger.LogCritical("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                    return false;
                }
                #endregion

                #region Cardex
                //Enviar Cardex
                try
                {
                    string colDelCdxIepsCalc = string.Empty;
                    string parDelCdxIepsCalc = string.Empty;

                    // Schema version 46 or more adds PdvCdx_IepsCalc, always written as 0 in each
                    // of the four row kinds below.
                    if (version >= 46)
                    {
                        colDelCdxIepsCalc = ", PdvCdx_IepsCalc";
                        parDelCdxIepsCalc = ", @PdvCdx_IepsCalc";
                    }
                    // One INSERT text serves every item row, sub-item row and comment row. Only
                    // the parameter values differ between executions.
                    string sqlQuery = "INSERT INTO PdvCdx (PdvCdx_Ptr, PdvCdx_Hor, PdvCdx_Fec, PdvCdx_Pos, PdvCdx_Cta, PdvCdx_Not, PdvCdx_StaEnv, PdvCdx_Can, PdvCdx_Uni, PdvCdx_Sub," +
                                        " PdvCdx_Vod, PdvCdx_GteCanc,PdvCdx_HorCanc, PdvCdx_Plu, PdvCdx_Iva, PdvCdx_Abr, PdvCdx_Ord, PdvCdx_Loc, PdvCdx_Mca," +
                                        " Pdvcdx_Reo, PdvCdx_NomL, PdvCdx_NomC, PdvCdx_VodImp,PdvCdx_StaAbi, PdvCdx_Fwd,PdvCdx_Bono, PdvCdx_StaCort, PdvCdx_TabIva," +
                                        " PdvCdx_SubCalc, PdvCdx_IvaCalc, PdvCdx_DscCalc, PdvCdx_DscPlu, PdvCdx_AutDsc" + colDelCdxIepsCalc + ")" +
                                        "VALUES (@PdvCdx_Ptr, @PdvCdx_Hor, @PdvCdx_Fec, @PdvCdx_Pos, @PdvCdx_Cta, @PdvCdx_Not, @PdvCdx_StaEnv, @PdvCdx_Can, @PdvCdx_Uni, @PdvCdx_Sub," +
                                        " @PdvCdx_Vod, @PdvCdx_GteCanc,@PdvCdx_HorCanc, @PdvCdx_Plu, @PdvCdx_Iva, @PdvCdx_Abr, @PdvCdx_Ord, @PdvCdx_Loc," +
                                        " @PdvCdx_Mca, @PdvCdx_Reo, @PdvCdx_NomL, @PdvCdx_NomC, @PdvCdx_VodImp, @PdvCdx_StaAbi,@PdvCdx_Fwd, @PdvCdx_Bono, @PdvCdx_StaCort," +
                                        " @PdvCdx_TabIva, @PdvCdx_SubCalc, @PdvCdx_IvaCalc, @PdvCdx_DscCalc, @PdvCdx_DscPlu, @PdvCdx_AutDsc" + parDelCdxIepsCalc + ");";

                    // One connection and one command carry all PdvCdx rows of the order. After
                    // each execution the parameters are cleared, so the next row starts from an
                    // empty collection.
                    await using (var conn = new SqlConnection(cnnPdv))
                    await using (var comm = new SqlCommand())
                    {
                        await conn.OpenAsync();

                        if (orderTicket.Plus != null && orderTicket.Plus.Count > 0)
                        {

                            // For each line, the order is: the line itself, one text row per
                            // sub-item, one row for the line comment, and one row for the order
                            // comment. The last one is skipped after reference lines.
                            foreach (PluOrder newPlu in orderTicket.Plus)
                            {
                                string pluCve = string.Empty;
                                string pluLongName = string.Empty;
                                string pluShortName = string.Empty;
                                string Tbi = string.Empty;

                                pluCve = newPlu.Plu ?? "";

                                // Per-line amounts start from the line's own values. decPp and
                                // decPq collect the sub-item totals from zero for each line.
                                decPdt = newPlu.Quantity;
                                decPro = newPlu.UnitPrice;
                                decPm = newPlu.SubTotal;
                                decPn = newPlu.Tax;
                                Tbi = newPlu.TaxTable;
                                decPp = default;
                                decPq = default;

                                // Sub-item amounts are folded into the parent line's subtotal and
                                // tax, because the sub-item rows written below carry zero amounts.
                                if (newPlu.SubPlus != null && newPlu.SubPlus.Count > 0)
                                {
                                    foreach (var newSubPlu in newPlu.SubPlus)
                                    {
                                        decPp += newSubPlu.SubTotal;
                                        decPq += newSubPlu.Tax;
                                        decPm += newSubPlu.SubTotal;
                                        decPn += newSubPlu.Tax;
                                    }
                                }
                                // The sub-item subtotal is spread over the quantity and added to
                                // the unit price. For example, quantity 2, unit price 50 and
                                // sub-items worth 10 give 55. A zero quantity leaves the unit
                                // price unchanged and avoids dividing by zero.
                                if (decPdt != decimal.Zero)
                                {
                                    decPro += decPp / decPdt;
                                }
                                // This uses the fraction computed at account level. For decPm 110
                                // and decPn 17.6 with decPdm 0.16, decPr = 127.6 / 1.16 = 110 and
                                // decPs = 17.6. If PdvPrm had no PdvPrm_Iva column, decPdm is 0
                                // and decPr equals decPm plus decPn.
                                decPr = (decPm + decPn) / (1 + decPdm);
                                decPs = decPr * decPdm;

                                // Without payment registration, the calculated subtotal and tax of
                                // each row are stored as zero, matching the zeroed account totals.
                                if (regPayment == false)
                                {
                                    decPs = default;
                                    decPr = default;
                                }


                                // Column 1 of the PLU row is the long name and column 2 the short
                                // name. Unknown PLUs get empty names.
                                if (pluCve == null || !idxPlu.TryGetValue(pluCve, out row))
                                {
                                    pluLongName = String.Empty;
                                }
                                else
                                {
                                    pluLongName = row?[1].ToString() ?? "";
                                }

                                if (pluCve == null || !idxPlu.TryGetValue(pluCve, out row))
                                {
                                    pluShortName = String.Empty;
                                }
                                else
                                {
                                    pluShortName = row?[2].ToString() ?? "";
                                }

                                // The flag decides whether PdvCdx_NomC receives the catalog short
                                // name or NULL further down.
                                bool isNotReferencedPlu = true;

                                // Reference lines become zero-amount text lines. Their comment is
                                // chosen by the Quantity code, and their short name is stored as
                                // NULL. An unknown code falls back to the catalog long name.
                                if (pluCve == "88992")
                                {
                                    string comment = "";

                                    // For an order id "A1", code 999996 gives "*Orden Web: A1".
                                    // Code 999999 gives "*" followed by PaymentTransactionId, and
                                    // code 999998 gives a fixed text.
                                    switch (decPdt)
                                    {
                                        case 999996:
                                            comment = "*Orden Web: " + orderTicket.Order;
                                            break;
                                        case 999998:
                                            comment = "*Folio Pago";
                                            break;
                                        case 999999:
                                            comment = $"*{orderTicket.PaymentTransactionId}";
                                            break;

                                        default:
                                            comment = pluLongName;
                                            break;
                                    }
                                    pluLongName = comment;
                                    // After the text is chosen, the reference line is stored with
                                    // zero quantity, amounts and calculated values and tax table
                                    // "0", so it contributes nothing to the account.
                                    decPdt = default;
                                    decPn = default;
                                    decPs = default;
                                    decPm = default;
                                    decPr = default;
                                    decPro = default;
                                    Tbi = "0";
                                    isNotReferencedPlu = false;

                                }

                                comm.Connection = conn;
                                comm.CommandType = CommandType.Text;
                                comm.CommandText = sqlQuery;
                                // ctaPtr is the PdvCta identity captured above. The folio, POS,
                                // time and date repeat the account's values so the rows line up
                                // with it.
                                comm.Parameters.Add("@PdvCdx_Ptr", SqlDbType.Int).Value = ctaPtr;
                                comm.Parameters.Add("@PdvCdx_Hor", SqlDbType.Char).Value = hor;
                                comm.Parameters.Add("@PdvCdx_Fec", SqlDbType.DateTime).Value = fec;
                                comm.Parameters.Add("@PdvCdx_Pos", SqlDbType.Char).Value = pos;
                                comm.Parameters.Add("@PdvCdx_Cta", SqlDbType.Char).Value = pdvCta;
                                comm.Parameters.Add("@PdvCdx_Not", SqlDbType.Int).Value = not;
                                // StaEnv "s", the "." markers, Reo "1" and the zero discount and
                                // bonus columns are fixed in every PdvCdx row this method writes.
                                comm.Parameters.Add("@PdvCdx_StaEnv", SqlDbType.Char).Value = "s";
                                comm.Parameters.Add("@PdvCdx_Can", SqlDbType.Decimal).Value = decPdt;
                                comm.Parameters.Add("@PdvCdx_Uni", SqlDbType.Decimal).Value = decPro;
                                comm.Parameters.Add("@PdvCdx_Sub", SqlDbType.Decimal).Value = decPm;
                                comm.Parameters.Add("@PdvCdx_Vod", SqlDbType.Char).Value = ".";
                                comm.Parameters.Add("@PdvCdx_GteCanc", SqlDbType.Char).Value = ".";
                                comm.Parameters.Add("@PdvCdx_HorCanc", SqlDbType.Char).Value = ".";
                                comm.Parameters.Add("@PdvCdx_Plu", SqlDbType.Char).Value = pluCve;
                                comm.Parameters.Add("@PdvCdx_Iva", SqlDbType.Decimal).Value = decPn;
                                comm.Parameters.Add("@PdvCdx_Abr", SqlDbType.Char).Value = server;
                                // The server code fills both PdvCdx_Abr and PdvCdx_Ord. The PdvPag
                                // rows below put the cashier in their _Ord column instead.
                                comm.Parameters.Add("@PdvCdx_Ord", SqlDbType.Char).Value = server;
                                comm.Parameters.Add("@PdvCdx_Loc", SqlDbType.Char).Value = location;
                                comm.Parameters.Add("@PdvCdx_Mca", SqlDbType.Char).Value = ".";
                                comm.Parameters.Add("@Pdvcdx_Reo", SqlDbType.Char).Value = "1";
                                comm.Parameters.Add("@PdvCdx_NomL", SqlDbType.Text).Value = pluLongName;
                                comm.Parameters.Add("@PdvCdx_VodImp", SqlDbType.Char).Value = "0";
                                comm.Parameters.Add("@PdvCdx_StaAbi", SqlDbType.Char).Value = staAbi;
                                comm.Parameters.Add("@PdvCdx_Fwd", SqlDbType.Char).Value = "0";
                                comm.Parameters.Add("@PdvCdx_Bono", SqlDbType.Decimal).Value = 0;
                                comm.Parameters.Add("@PdvCdx_StaCort", SqlDbType.Char).Value = "0";
                                comm.Parameters.Add("@PdvCdx_TabIva", SqlDbType.Char).Value = Tbi;
                                comm.Parameters.Add("@PdvCdx_SubCalc", SqlDbType.Decimal).Value = decPr;
                                comm.Parameters.Add("@PdvCdx_IvaCalc", SqlDbType.Decimal).Value = decPs;
                                comm.Parameters.Add("@PdvCdx_DscCalc", SqlDbType.Decimal).Value = 0;
                                comm.Parameters.Add("@PdvCdx_DscPlu", SqlDbType.Int).Value = 0;
                                comm.Parameters.Add("@PdvCdx_AutDsc", SqlDbType.Char).Value = DBNull.Value;

                                // Catalog lines carry their short name. Reference lines store NULL
                                // in PdvCdx_NomC while their text sits in PdvCdx_NomL.
                                if (isNotReferencedPlu)
                                {
                                    comm.Parameters.Add("@PdvCdx_NomC", SqlDbType.Text).Value = pluShortName;
                                }
                                else
                                {
                                    comm.Parameters.Add("@PdvCdx_NomC", SqlDbType.Text).Value = DBNull.Value;
                                }


                                if (version >= 46)
                                {
                                    comm.Parameters.Add("@PdvCdx_IepsCalc", SqlDbType.Decimal).Value = 0;
                                }

                                // The row is written synchronously on the open connection. An
                                // exception here aborts the remaining lines and leaves earlier
                                // rows in place.
                                comm.ExecuteNonQuery();
                                comm.Parameters.Clear();
                                //Agregar SubPlus   
                                if (newPlu.SubPlus != null && newPlu.SubPlus.Count > 0)
                                {
                                    foreach (var subPlu in newPlu.SubPlus)
                                    {
                                        pluCve = "88990";
                                        pluShortName = "   " + subPlu.Description;
                                        pluLongName = "   " + subPlu.Description;

                                        comm.Connection = conn;
                                        comm.CommandType = CommandType.Text;
                                        comm.CommandText = sqlQuery;
                                        comm.Parameters.Add("@PdvCdx_Ptr", SqlDbType.Int).Value = ctaPtr;
                                        comm.Parameters.Add("@PdvCdx_Hor", SqlDbType.Char).Value = hor;
                                        comm.Parameters.Add("@PdvCdx_Fec", SqlDbType.DateTime).Value = fec;
                                        comm.Parameters.Add("@PdvCdx_Pos", SqlDbType.Char).Value = pos;
                                        comm.Parameters.Add("@PdvCdx_Cta", SqlDbType.Char).Value = pdvCta;
                                        comm.Parameters.Add("@PdvCdx_Not", SqlDbType.Int).Value = not;
                                        comm.Parameters.Add("@PdvCdx_StaEnv", SqlDbType.Char).Value = "s";
                                        comm.Parameters.Add("@PdvCdx_Can", SqlDbType.Decimal).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_Uni", SqlDbType.Decimal).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_Sub", SqlDbType.Decimal).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_Vod", SqlDbType.Char).Value = ".";
                                        comm.Parameters.Add("@PdvCdx_GteCanc", SqlDbType.Char).Value = ".";
                                        comm.Parameters.Add("@PdvCdx_HorCanc", SqlDbType.Char).Value = ".";
                                        comm.Parameters.Add("@PdvCdx_Plu", SqlDbType.Char).Value = pluCve;
                                        comm.Parameters.Add("@PdvCdx_Iva", SqlDbType.Decimal).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_Abr", SqlDbType.Char).Value = server;
                                        comm.Parameters.Add("@PdvCdx_Ord", SqlDbType.Char).Value = server;
                                        comm.Parameters.Add("@PdvCdx_Loc", SqlDbType.Char).Value = location;
                                        comm.Parameters.Add("@PdvCdx_Mca", SqlDbType.Char).Value = ".";
                                        comm.Parameters.Add("@Pdvcdx_Reo", SqlDbType.Char).Value = "1";
                                        comm.Parameters.Add("@PdvCdx_NomL", SqlDbType.Text).Value = pluLongName;
                                        comm.Parameters.Add("@PdvCdx_NomC", SqlDbType.Text).Value = pluShortName;
                                        comm.Parameters.Add("@PdvCdx_VodImp", SqlDbType.Char).Value = "0";
                                        comm.Parameters.Add("@PdvCdx_StaAbi", SqlDbType.Char).Value = staAbi;
                                        comm.Parameters.Add("@PdvCdx_Fwd", SqlDbType.Char).Value = "0";
                                        comm.Parameters.Add("@PdvCdx_Bono", SqlDbType.Decimal).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_StaCort", SqlDbType.Char).Value = "0";
                                        // Sub-item rows inherit the parent's tax table in Tbi,
                                        // which is "0" when the parent is a reference line.
                                        comm.Parameters.Add("@PdvCdx_TabIva", SqlDbType.Char).Value = Tbi;
                                        comm.Parameters.Add("@PdvCdx_SubCalc", SqlDbType.Decimal).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_IvaCalc", SqlDbType.Decimal).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_DscCalc", SqlDbType.Decimal).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_DscPlu", SqlDbType.Int).Value = 0;
                                        comm.Parameters.Add("@PdvCdx_AutDsc", SqlDbType.Char).Value = DBNull.Value;


                                        if (version >= 46)
                                        {
                                            comm.Parameters.Add("@PdvCdx_IepsCalc", SqlDbType.Decimal).Value = 0;
                                        }

                                        comm.ExecuteNonQuery();
                                        comm.Parameters.Clear();
                                    }
                                }
                                //Agregar Mensaje de Plu
                                if ((newPlu.Comments ?? "") != "")
                                {
                                    pluCve = "88990";
                                    pluShortName = "   " + newPlu.Comments;
                                    pluLongName = "   " + newPlu.Comments;

                                    comm.Connection = conn;
                                    comm.CommandType = CommandType.Text;
                                    comm.CommandText = sqlQuery;
                                    comm.Parameters.Add("@PdvCdx_Ptr", SqlDbType.Int).Value = ctaPtr;
                                    comm.Parameters.Add("@PdvCdx_Hor", SqlDbType.Char).Value = hor;
                                    comm.Parameters.Add("@PdvCdx_Fec", SqlDbType.DateTime).Value = fec;
                                    comm.Parameters.Add("@PdvCdx_Pos", SqlDbType.Char).Value = pos;
                                    comm.Parameters.Add("@PdvCdx_Cta", SqlDbType.Char).Value = pdvCta;
                                    comm.Parameters.Add("@PdvCdx_Not", SqlDbType.Int).Value = not;
                                    comm.Parameters.Add("@PdvCdx_StaEnv", SqlDbType.Char).Value = "s";
                                    comm.Parameters.Add("@PdvCdx_Can", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_Uni", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_Sub", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_Vod", SqlDbType.Char).Value = ".";
                                    comm.Parameters.Add("@PdvCdx_GteCanc", SqlDbType.Char).Value = ".";
                                    comm.Parameters.Add("@PdvCdx_HorCanc", SqlDbType.Char).Value = ".";
                                    comm.Parameters.Add("@PdvCdx_Plu", SqlDbType.Char).Value = pluCve;
                                    comm.Parameters.Add("@PdvCdx_Iva", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_Abr", SqlDbType.Char).Value = server;
                                    comm.Parameters.Add("@PdvCdx_Ord", SqlDbType.Char).Value = server;
                                    comm.Parameters.Add("@PdvCdx_Loc", SqlDbType.Char).Value = location;
                                    comm.Parameters.Add("@PdvCdx_Mca", SqlDbType.Char).Value = ".";
                                    comm.Parameters.Add("@Pdvcdx_Reo", SqlDbType.Char).Value = "1";
                                    comm.Parameters.Add("@PdvCdx_NomL", SqlDbType.Text).Value = pluLongName;
                                    comm.Parameters.Add("@PdvCdx_NomC", SqlDbType.Text).Value = pluShortName;
                                    comm.Parameters.Add("@PdvCdx_VodImp", SqlDbType.Char).Value = "0";
                                    comm.Parameters.Add("@PdvCdx_StaAbi", SqlDbType.Char).Value = staAbi;
                                    comm.Parameters.Add("@PdvCdx_Fwd", SqlDbType.Char).Value = "0";
                                    comm.Parameters.Add("@PdvCdx_Bono", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_StaCort", SqlDbType.Char).Value = "0";
                                    comm.Parameters.Add("@PdvCdx_TabIva", SqlDbType.Char).Value = "0";
                                    comm.Parameters.Add("@PdvCdx_SubCalc", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_IvaCalc", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_DscCalc", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_DscPlu", SqlDbType.Int).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_AutDsc", SqlDbType.Char).Value = DBNull.Value;

                                    if (version >= 46)
                                    {
                                        comm.Parameters.Add("@PdvCdx_IepsCalc", SqlDbType.Decimal).Value = 0;
                                    }

                                    comm.ExecuteNonQuery();
                                    comm.Parameters.Clear();
                                }

                                // The order comment is written after every non-reference line. For
                                // example, an order with two items and a comment gets two
                                // identical comment rows. The reference lines sit at the end of
                                // the list, so no comment rows follow them.
                                if (newPlu.Plu != "88992" && (orderTicket.OrderComments ?? "") != "")
                                {
                                    pluCve = "88990";
                                    pluShortName = "   " + orderTicket.OrderComments;
                                    pluLongName = "   " + orderTicket.OrderComments;

                                    comm.Connection = conn;
                                    comm.CommandType = CommandType.Text;
                                    comm.CommandText = sqlQuery;
                                    comm.Parameters.Add("@PdvCdx_Ptr", SqlDbType.Int).Value = ctaPtr;
                                    comm.Parameters.Add("@PdvCdx_Hor", SqlDbType.Char).Value = hor;
                                    comm.Parameters.Add("@PdvCdx_Fec", SqlDbType.DateTime).Value = fec;
                                    comm.Parameters.Add("@PdvCdx_Pos", SqlDbType.Char).Value = pos;
                                    comm.Parameters.Add("@PdvCdx_Cta", SqlDbType.Char).Value = pdvCta;
                                    comm.Parameters.Add("@PdvCdx_Not", SqlDbType.Int).Value = not;
                                    comm.Parameters.Add("@PdvCdx_StaEnv", SqlDbType.Char).Value = "s";
                                    comm.Parameters.Add("@PdvCdx_Can", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_Uni", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_Sub", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_Vod", SqlDbType.Char).Value = ".";
                                    comm.Parameters.Add("@PdvCdx_GteCanc", SqlDbType.Char).Value = ".";
                                    comm.Parameters.Add("@PdvCdx_HorCanc", SqlDbType.Char).Value = ".";
                                    comm.Parameters.Add("@PdvCdx_Plu", SqlDbType.Char).Value = pluCve;
                                    comm.Parameters.Add("@PdvCdx_Iva", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_Abr", SqlDbType.Char).Value = server;
                                    comm.Parameters.Add("@PdvCdx_Ord", SqlDbType.Char).Value = server;
                                    comm.Parameters.Add("@PdvCdx_Loc", SqlDbType.Char).Value = location;
                                    comm.Parameters.Add("@PdvCdx_Mca", SqlDbType.Char).Value = ".";
                                    comm.Parameters.Add("@Pdvcdx_Reo", SqlDbType.Char).Value = "1";
                                    comm.Parameters.Add("@PdvCdx_NomL", SqlDbType.Text).Value = pluLongName;
                                    comm.Parameters.Add("@PdvCdx_NomC", SqlDbType.Text).Value = pluShortName;
                                    comm.Parameters.Add("@PdvCdx_VodImp", SqlDbType.Char).Value = "0";
                                    comm.Parameters.Add("@PdvCdx_StaAbi", SqlDbType.Char).Value = staAbi;
                                    comm.Parameters.Add("@PdvCdx_Fwd", SqlDbType.Char).Value = "0";
                                    comm.Parameters.Add("@PdvCdx_Bono", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_StaCort", SqlDbType.Char).Value = "0";
                                    comm.Parameters.Add("@PdvCdx_TabIva", SqlDbType.Char).Value = "0";
                                    comm.Parameters.Add("@PdvCdx_SubCalc", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_IvaCalc", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_DscCalc", SqlDbType.Decimal).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_DscPlu", SqlDbType.Int).Value = 0;
                                    comm.Parameters.Add("@PdvCdx_AutDsc", SqlDbType.Char).Value = DBNull.Value;

                                    if (version >= 46)
                                    {
                                        comm.Parameters.Add("@PdvCdx_IepsCalc", SqlDbType.Decimal).Value = 0;
                                    }

                                    comm.ExecuteNonQuery();
                                    comm.Parameters.Clear();
                                }
                            }
                        }
                        await conn.CloseAsync();

                    }
                }
                catch (Exception ex)
                {
                    // Any failure while writing PdvCdx rows returns 500. The account row and the
                    // rows already inserted stay in the database.
                    msg = "Error al capturar cardex";
                    status = 500;
                    _logger.LogCritical("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                    return false;
                }

                #endregion

                #region Payments

                // Payment rows are written only when RegisterPayment is set. Otherwise the account
                // keeps its zeroed totals and has no PdvPag rows.
                if (regPayment)
                {
                    //Enviar Pagos
                    try
                    {
                        string sqlQuery = @"
INSERT INTO PdvPag (PdvPag_Ptr, PdvPag_Hor, PdvPag_Fec, PdvPag_Pos, PdvPag_Cta, PdvPag_Not, PdvPag_StaEnv, PdvPag_Abr, PdvPag_Ord, PdvPag_Loc, PdvPag_Plu, PdvPag_NomL,
PdvPag_NomC, PdvPag_Imp, PdvPag_Pro, PdvPag_Tca, PdvPag_Nota, PdvPag_Ext)
VALUES (@PdvPag_Ptr, @PdvPag_Hor, @PdvPag_Fec, @PdvPag_Pos, @PdvPag_Cta, @PdvPag_Not, @PdvPag_StaEnv, @PdvPag_Abr, @PdvPag_Ord, @PdvPag_Loc, @PdvPag_Plu, @PdvPag_NomL,
@PdvPag_NomC, @PdvPag_Imp, @PdvPag_Pro, @PdvPag_Tca, @PdvPag_Nota, @PdvPag_Ext);
";

                        // One connection and one reused command write a PdvPag row for each
                        // payment, with the parameters cleared after each row.
                        await using (var conn = new SqlConnection(cnnPdv))
                        await using (var comm = new SqlCommand())
                        {
                            await conn.OpenAsync();

                            decimal decImp = new();

                            foreach (DataRow paymentRow in orderPayments.Rows)
                            {
                                string pluCve = string.Empty;
                                string pluLongName = string.Empty;
                                string pluShortName = string.Empty;


                                // Plu and UnitPrice are read only when the payment model exposes
                                // properties with those names, because the columns come from
                                // ListOfToDatatable.
                                if (paymentRow.Table.Columns.Contains("Plu"))
                                {
                                    pluCve = Convert.ToString(paymentRow["Plu"]) ?? "";
                                }
                                if (paymentRow.Table.Columns.Contains("UnitPrice"))
                                {
                                    decImp = Convert.ToDecimal(paymentRow["UnitPrice"]);
                                }

                                // Payment names come from the PLU catalog. An unknown payment code
                                // stores empty long and short names.
                                if (pluCve == null || !idxPlu.TryGetValue(pluCve, out row))
                                {
                                    pluLongName = String.Empty;
                                }
                                else
                                {
                                    pluLongName = row?[1].ToString() ?? "";
                                }

                                if (pluCve == null || !idxPlu.TryGetValue(pluCve, out row))
                                {
                                    pluShortName = String.Empty;
                                }
                                else
                                {
                                    pluShortName = row?[2].ToString() ?? "";
                                }

                                comm.Connection = conn;
                                comm.CommandType = CommandType.Text;
                                comm.CommandText = sqlQuery;
                                comm.Parameters.Add("@PdvPag_Ptr", SqlDbType.Int).Value = ctaPtr;
                                comm.Parameters.Add("@PdvPag_Hor", SqlDbType.Char).Value = hor;
                                comm.Parameters.Add("@PdvPag_Fec", SqlDbType.DateTime).Value = fec;
                                comm.Parameters.Add("@PdvPag_Pos", SqlDbType.Char).Value = pos;
                                comm.Parameters.Add("@PdvPag_Cta", SqlDbType.Char).Value = pdvCta;
                                comm.Parameters.Add("@PdvPag_Not", SqlDbType.Int).Value = not;
                                comm.Parameters.Add("@PdvPag_StaEnv", SqlDbType.Char).Value = "s";
                                comm.Parameters.Add("@PdvPag_Abr", SqlDbType.Char).Value = server;
                                // The payment's _Ord column takes the cashier, while _Abr keeps
                                // the server, unlike PdvCdx where both hold the server.
                                comm.Parameters.Add("@PdvPag_Ord", SqlDbType.Char).Value = cashier;
                                comm.Parameters.Add("@PdvPag_Loc", SqlDbType.Char).Value = location;
                                comm.Parameters.Add("@PdvPag_Plu", SqlDbType.Char).Value = pluCve;
                                comm.Parameters.Add("@PdvPag_NomL", SqlDbType.Char).Value = pluLongName;
                                comm.Parameters.Add("@PdvPag_NomC", SqlDbType.Char).Value = pluShortName;
                                comm.Parameters.Add("@PdvPag_Imp", SqlDbType.Decimal).Value = decImp;
                                comm.Parameters.Add("@PdvPag_Pro", SqlDbType.Decimal).Value = 0;
                                // decTca is the PdvPrm_Tca value from the last PdvPrm row, or 0
                                // when the column is absent. The same value goes to every payment.
                                comm.Parameters.Add("@PdvPag_Tca", SqlDbType.Decimal).Value = decTca;
                                comm.Parameters.Add("@PdvPag_Nota", SqlDbType.Char).Value = note;
                                // The negated amount is formatted with N2 in the current culture.
                                // For example, 150 becomes "-150.00", and 1500 becomes "-1,500.00"
                                // under English-style separators.
                                comm.Parameters.Add("@PdvPag_Ext", SqlDbType.Char).Value = ((decImp) * -1).ToString("N2");

                                comm.ExecuteNonQuery();
                                comm.Parameters.Clear();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A payment failure returns 500 after the account and all PdvCdx rows have
                        // been written.
                        msg = "Error al capturar pagos";
                        status = 500;
                        _logger.LogCritical("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                        return false;
                    }
                }
                #endregion
                #region sp_FolioCmd

                cmdFol++;
                try
                {
                    // sp_FolioCmd returns the kitchen ticket number. The same number keys every
                    // PdvCdxTab row and the single PdvCtaTab row. Convert.ToInt32 turns a null
                    // result into 0.
                    string sqlQuery = "EXEC dbo.sp_FolioCmd";
                    await using (var conn = new SqlConnection(cnnPdv))
                    await using (var comm = new SqlCommand(sqlQuery, conn))
                    {
                        comm.CommandType = CommandType.Text;
                        await conn.OpenAsync();

                        cmdFol = Convert.ToInt32(comm.ExecuteScalar());
                        await conn.CloseAsync();
                    }
                }
                catch (Exception ex)
                {
                    // A folio failure here returns 500, leaving the account, item and payment rows
                    // already stored.
                    msg = "Error al generar folioCmd";
                    status = 500;
                    _logger.LogCritical("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                    return false;
                }

                #endregion

                #region Enviar comandas

                // This stage is best effort. Its catch only logs and overwrites msg and status,
                // and the success branch at the end replaces both again.
                try
                {
                    await using (var conn = new SqlConnection(cnnPdv))
                    await using (var comm = new SqlCommand())
                    {
                        await conn.OpenAsync();
                        if (orderTicket.Plus != null && orderTicket.Plus.Count > 0)
                        {
                            foreach (PluOrder pluOrder in orderTicket.Plus)
                            {
                                // Reference lines and 88990 text lines are not sent to the kitchen
                                // table. Only real items, with their sub-items and comments, are
                                // written.
                                if (pluOrder.Plu == "88992" || pluOrder.Plu == "88990")
                                {
                                    continue;
                                }

                                string pluLongName = String.Empty;
                                string pluCve = pluOrder.Plu;
                                decPdt = pluOrder.Quantity;

                                // An item missing from the PLU catalog is sent with an empty name.
                                if (pluCve != null && idxPlu.TryGetValue(pluCve, out row))
                                {
                                    pluLongName = Convert.ToString(row[1]) ?? "";
                                }

                                // Math.Round on a decimal rounds halves to the even neighbour. A
                                // quantity of 2.5 becomes 2, 3.5 becomes 4, and 0.4 becomes 0.
                                int cmdCan = (Int32)Math.Round(decPdt);

                                string sqlCmd = "INSERT INTO PdvCdxTab (PdvCdxTab_Cve, PdvCdxTab_Plu, PdvCdxTab_Can, PdvCdxTab_NomL, PdvCdxTab_Vod, PdvCdxTab_Not) " +
                                                "VALUES (@Cve, @Plu, @Can, @NomL, '.', @Not)";

                                // Each PdvCdxTab row gets a new command with fresh parameters from
                                // AddCdxTabParameters, so no Clear is needed between rows.
                                await using (var sqlCmdPrincipal = new SqlCommand(sqlCmd, conn))
                                {
                                    AddCdxTabParameters(sqlCmdPrincipal, cmdFol, pluCve, cmdCan.ToString(), pluLongName, not);
                                    await sqlCmdPrincipal.ExecuteNonQueryAsync();

                                    // Sub-items follow their item with quantity "0" and a
                                    // three-space indented description under code 88990.
                                    if (pluOrder.SubPlus != null && pluOrder.SubPlus.Count > 0)
                                    {
                                        foreach (var subPlu in pluOrder.SubPlus)
                                        {
                                            pluCve = "88990";
                                            pluLongName = "   " + subPlu.Description;

                                            await using (var sqlCmdMod = new SqlCommand(sqlCmd, conn))
                                            {
                                                AddCdxTabParameters(sqlCmdMod, cmdFol, pluCve, "0", pluLongName, not);
                                                await sqlCmdMod.ExecuteNonQueryAsync();
                                            }
                                        }
                                    }

                                    if ((pluOrder.Comments ?? "") != "")
                                    {
                                        pluCve = "88990";
                                        pluLongName = "   " + pluOrder.Comments;

                                        await using (var sqlCmdMod = new SqlCommand(sqlCmd, conn))
                                        {
                                            AddCdxTabParameters(sqlCmdMod, cmdFol, pluCve, "0", pluLongName, not);
                                            await sqlCmdMod.ExecuteNonQueryAsync();
                                        }
                                    }

                                    // As in PdvCdx, the order comment is repeated after each item
                                    // sent to the kitchen.
                                    if ((orderTicket.OrderComments ?? "") != "")
                                    {
                                        pluCve = "88990";
                                        pluLongName = "   " + orderTicket.OrderComments;

                                        await using (var sqlCmdMod = new SqlCommand(sqlCmd, conn))
                                        {
                                            AddCdxTabParameters(sqlCmdMod, cmdFol, pluCve, "0", pluLongName, not);
                                            await sqlCmdMod.ExecuteNonQueryAsync();
                                        }
                                    }
                                }
                            }
                        }

                        await conn.CloseAsync();
                    }
                }
                catch (Exception ex)
                {
                    msg = "Error al insertar PdvCdxTab";
                    status = 500;
                    _logger.LogWarning("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                }

                #endregion

                try
                {
                    // One PdvCtaTab row ties the kitchen number to the account folio, server, POS,
                    // sales type and client. It also stores the RemotePrintersSalesType setting in
                    // PdvCtaTab_Vta.
                    string sqlQuery = "INSERT INTO PdvCtaTab (PdvCtaTab_Cve, PdvCtaTab_Cta, PdvCtaTab_Emp, PdvCtaTab_Per, PdvCtaTab_Not, PdvCtaTab_Pos, PdvCtaTab_Tip, PdvCtaTab_Sta, PdvCtaTab_Cli, PdvCtaTab_Vta)" +
                                    "VALUES (@Cve, @Cta, @Emp, @Per, @Not, @Pos, @Tip, @Sta, @Cli, @Vta);SELECT SCOPE_IDENTITY();";

                    await using (var conn = new SqlConnection(cnnPdv))
                    await using (var comm = new SqlCommand())
                    await using (var sqlCmd = new SqlCommand(sqlQuery, conn))
                    {
                        // Apart from @Cve, all values are sent as VarChar text. per, not and
                        // salesType are converted with ToString, and null strings become "".
                        sqlCmd.Parameters.Add("@Cve", SqlDbType.Int).Value = cmdFol;
                        sqlCmd.Parameters.Add("@Cta", SqlDbType.VarChar).Value = pdvCta ?? "";
                        sqlCmd.Parameters.Add("@Emp", SqlDbType.VarChar).Value = server ?? "";
                        sqlCmd.Parameters.Add("@Per", SqlDbType.VarChar).Value = per.ToString();
                        sqlCmd.Parameters.Add("@Not", SqlDbType.VarChar).Value = not.ToString();
                        sqlCmd.Parameters.Add("@Pos", SqlDbType.VarChar).Value = pos ?? "";
                        sqlCmd.Parameters.Add("@Tip", SqlDbType.VarChar).Value = salesType.ToString();
                        sqlCmd.Parameters.Add("@Sta", SqlDbType.VarChar).Value = staTab;
                        sqlCmd.Parameters.Add("@Cli", SqlDbType.VarChar).Value = client ?? "";
                        sqlCmd.Parameters.Add("@Vta", SqlDbType.VarChar).Value = remotePrintersSalesType ?? "";

                        await conn.OpenAsync();
                        await sqlCmd.ExecuteNonQueryAsync();
                        await conn.CloseAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Like the kitchen rows, a failure here is only logged. The order still ends
                    // with status 200.
                    msg = "Error al insertar PdvCtaTab";
                    status = 500;
                    _logger.LogWarning("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);
                }

                // The success branch runs even after the two logged failures above, and it
                // overwrites their msg and status.
                folioTicket = pdvCta;
                msg = "Cuenta registrada correctamente";
                status = 200;
                _logger.LogInformation("InsertOrder - {order} {msg} -- SessionID: {guid} ip: {ip} path: {path}", order, msg, guid, ip, path);

                return true;

            }
            catch (Exception ex)
            {
                // Catches anything the stage handlers do not. This includes bad configuration
                // values, a null Pos key, DBNull values in PdvPrm and errors in the sums. The
                // message becomes "Error al capturar orden" with 500.
                _logger.LogCritical(ex, "InsertOrder - {order} {ex} -- SessionID: {guid} ip: {ip} path: {path}", orderTicket.Order, ex.Message, guid, ip, path);
                msg = "Error al capturar orden";
                status = 500;
                return false;
            }
        }

        /// <summary>
        /// Adds the five parameters that the PdvCdxTab INSERT expects by name. The quantity and the
        /// line number are passed as text, and a null PLU or name is sent as "".
        /// </summary>
        private static void AddCdxTabParameters(SqlCommand comm, int cmdFol, string? pluCve, string can, string nomL, int not)
        {
            comm.Parameters.Add("@Cve", SqlDbType.Int).Value = cmdFol;
            comm.Parameters.Add("@Plu", SqlDbType.VarChar).Value = pluCve ?? "";
            comm.Parameters.Add("@Can", SqlDbType.VarChar).Value = can;
            comm.Parameters.Add("@NomL", SqlDbType.VarChar).Value = nomL ?? "";
            comm.Parameters.Add("@Not", SqlDbType.VarChar).Value = not.ToString();
        }

        /// <summary>
        /// Merges one customer into PdvCli. It returns false for a null client or any exception,
        /// which SaveOnlineOrderAsync reports as "Error al capturar/actualizar cliente" with 500.
        /// </summary>
        private async Task<bool> InsertUpdateClient(ClientOrder clientOrder)
        {
            bool response = false;
            string? path = _contextService.Path;
            string? guid = _contextService.Guid;
            string? ip = _contextService.Ip;

            // The vector, the credit status and the registration date reach PdvCli only when a new
            // customer row is inserted. The update branch of the MERGE never touches them.
            string vec = ("0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000");
            string sta = "0";
            DateTime fecAlt = DateTime.Now;

            string clientCve = string.Empty;
            string clientName = string.Empty;
            string clientAddress = string.Empty;
            string clientCol = string.Empty;
            string clientCity = string.Empty;
            string clientCp = string.Empty;
            string clientEmail = string.Empty;
            string clientTel = string.Empty;
            string clientTelMob = string.Empty;
            string clientMemo1 = string.Empty;
            string clientMemo2 = string.Empty;
            string clientMemo3 = string.Empty;
            string clientMemo4 = string.Empty;



            try
            {
                if (clientOrder == null)
                {
                    return false;
                }
                // The key is right-padded with spaces to 12 characters. For example, "A17" becomes
                // "A17" followed by nine spaces. A longer id is kept whole, and a null id leaves
                // the key empty.
                if (clientOrder.ClientId != null)
                {
                    clientCve = clientOrder.ClientId.PadRight(12, ' ');
                }
                // Each missing text field becomes an empty string, so an update overwrites the
                // stored value with "".
                if (clientOrder.Name != null)
                {
                    clientName = clientOrder.Name;
                }
                if (clientOrder.Address != null)
                {
                    clientAddress = clientOrder.Address;
                }
                if (clientOrder.Address2 != null)
                {
                    clientCol = clientOrder.Address2;
                }
                if (clientOrder.City != null)
                {
                    clientCity = clientOrder.City;
                }
                if (clientOrder.ZipCode != null)
                {
                    clientCp = clientOrder.ZipCode;
                }
                if (clientOrder.Email != null)
                {
                    clientEmail = clientOrder.Email;
                }
                if (clientOrder.MobilPhone != null)
                {
                    clientTelMob = clientOrder.MobilPhone;
                }
                if (clientOrder.Telephone != null)
                {
                    clientTel = clientOrder.Telephone;
                }
                if (clientOrder.Memo1 != null)
                {
                    clientMemo1 = clientOrder.Memo1;
                }
                if (clientOrder.Memo2 != null)
                {
                    clientMemo2 = clientOrder.Memo2;
                }
                if (clientOrder.Memo3 != null)
                {
                    clientMemo3 = clientOrder.Memo3;
                }
                if (clientOrder.Memo4 != null)
                {
                    clientMemo4 = clientOrder.Memo4;
                }

                string cnnPdv = $"{_contextService.MsSqlConn?.TrimEnd(';')};" +
                            $"Database={_contextService.PdvDbName}";

                await using (var conn = new SqlConnection(cnnPdv))
                await using (var comm = new SqlCommand())
                {
                    comm.Connection = conn;
                    comm.CommandType = CommandType.Text;

                    // HOLDLOCK keeps a range lock for the whole MERGE, so two concurrent merges of
                    // the same new key cannot both take the insert branch. A matched key updates
                    // contact data and memo lines, and an unmatched key inserts the full row.
                    comm.CommandText = @"MERGE PdvCli With (HOLDLOCK) As T
Using (VALUES(@Cve, @Nom, @Dom, @Col, @Ciu, @Cp, @Email, @Tel, @Cel, @Vec, @FecAlt, @Lin1, @Lin2, @Lin3, @Lin4, @StaCre, @MaxCreDia, @MaxCreMes, @MaxCreAno )) AS U (PdvCli_Cve, PdvCli_Nom, PdvCli_Dom, PdvCli_Col,
              PdvCli_Ciu, PdvCli_Cp, PdvCli_Email, PdvCli_Tel, PdvCli_Cel, PdvCli_Vec, PdvCli_FecAlt, PdvCli_Lin1, PdvCli_Lin2, PdvCli_Lin3, PdvCli_Lin4, PdvCli_StaCre, PdvCli_MaxCreDia, PdvCli_MaxCreMes, PdvCli_MaxCreAno)
    ON U.PdvCli_Cve = T.PdvCli_Cve
WHEN MATCHED THEN
    UPDATE SET T.PdvCli_Nom = U.PdvCli_Nom, T.PdvCli_Dom = U.PdvCli_Dom, T.PdvCli_Col = U.PdvCli_Col, T.PdvCli_Ciu = U.PdvCli_Ciu, T.PdvCli_Cp = U.PdvCli_Cp,
               T.PdvCli_Email = U.PdvCli_Email, T.PdvCli_Tel = U.PdvCli_Tel, T.PdvCli_Cel = U.PdvCli_Cel, T.PdvCli_Lin1 = U.PdvCli_Lin1, T.PdvCli_Lin2 = U.PdvCli_Lin2,
               T.PdvCli_Lin3 = U.PdvCli_Lin3, T.PdvCli_Lin4 = U.PdvCli_Lin4
WHEN Not MATCHED THEN
    INSERT (PdvCli_Cve, PdvCli_Nom, PdvCli_Dom, PdvCli_Col, PdvCli_Ciu, PdvCli_Cp, PdvCli_Email, PdvCli_Tel, PdvCli_Cel, PdvCli_Vec, PdvCli_FecAlt, PdvCli_Lin1,
            PdvCli_Lin2, PdvCli_Lin3, PdvCli_Lin4, PdvCli_StaCre, PdvCli_MaxCreDia, PdvCli_MaxCreMes, PdvCli_MaxCreAno)
    VALUES (U.PdvCli_Cve, U.PdvCli_Nom, U.PdvCli_Dom, U.PdvCli_Col, U.PdvCli_Ciu, U.PdvCli_Cp, U.PdvCli_Email, U.PdvCli_Tel, U.PdvCli_Cel, U.PdvCli_Vec, U.PdvCli_FecAlt,
            U.PdvCli_Lin1, U.PdvCli_Lin2, U.PdvCli_Lin3, U.PdvCli_Lin4, U.PdvCli_StaCre, U.PdvCli_MaxCreDia, U.PdvCli_MaxCreMes, U.PdvCli_MaxCreAno);";


                    comm.Parameters.Add("@Cve", SqlDbType.Char).Value = clientCve;
                    comm.Parameters.Add("@Nom", SqlDbType.Text).Value = clientName;
                    comm.Parameters.Add("@Dom", SqlDbType.Text).Value = clientAddress;
                    comm.Parameters.Add("@Col", SqlDbType.Text).Value = clientCol;
                    comm.Parameters.Add("@Ciu", SqlDbType.Text).Value = clientCity;
                    comm.Parameters.Add("@Cp", SqlDbType.Text).Value = clientCp;
                    comm.Parameters.Add("@Email", SqlDbType.Text).Value = clientEmail;
                    comm.Parameters.Add("@Tel", SqlDbType.Text).Value = clientTel;
                    comm.Parameters.Add("@Cel", SqlDbType.Text).Value = clientTelMob;
                    comm.Parameters.Add("@Vec", SqlDbType.Text).Value = vec;
                    comm.Parameters.Add("@FecAlt", SqlDbType.DateTime).Value = fecAlt;
                    comm.Parameters.Add("@StaCre", SqlDbType.Text).Value = sta;
                    // The three credit limits are inserted as 0 for new customers and are left as
                    // they are for existing ones.
                    comm.Parameters.Add("@MaxCreDia", SqlDbType.Decimal).Value = 0;
                    comm.Parameters.Add("@MaxCreMes", SqlDbType.Decimal).Value = 0;
                    comm.Parameters.Add("@MaxCreAno", SqlDbType.Decimal).Value = 0;


                    // An empty memo is sent as NULL. On update this clears a memo line stored by
                    // an earlier order.
                    if (String.IsNullOrEmpty(clientMemo1))
                    {
                        comm.Parameters.Add("@Lin1", SqlDbType.Text).Value = DBNull.Value;
                    }
                    else
                    {
                        comm.Parameters.Add("@Lin1", SqlDbType.Text).Value = clientMemo1;
                    }

                    if (String.IsNullOrEmpty(clientMemo2))
                    {
                        comm.Parameters.Add("@Lin2", SqlDbType.Text).Value = DBNull.Value;
                    }
                    else
                    {
                        comm.Parameters.Add("@Lin2", SqlDbType.Text).Value = clientMemo2;
                    }
                    if (String.IsNullOrEmpty(clientMemo3))
                    {
                        comm.Parameters.Add("@Lin3", SqlDbType.Text).Value = DBNull.Value;
                    }
                    else
                    {
                        comm.Parameters.Add("@Lin3", SqlDbType.Text).Value = clientMemo3;
                    }
                    if (String.IsNullOrEmpty(clientMemo4))
                    {
                        comm.Parameters.Add("@Lin4", SqlDbType.Text).Value = DBNull.Value;
                    }
                    else
                    {
                        comm.Parameters.Add("@Lin4", SqlDbType.Text).Value = clientMemo4;
                    }

                    await conn.OpenAsync();
                    // ExecuteNonQuery runs synchronously. response becomes true only after the
                    // MERGE completes without an exception.
                    comm.ExecuteNonQuery();
                    response = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the client id and the method reports failure
                // instead of throwing.
                _logger.LogCritical(ex, "InsertUpdateClient - {clientId} {ex} -- SessionID: {guid} ip: {ip} path: {path}", clientOrder.ClientId, ex.Message, guid, ip, path);
                return false;
            }

            return response;
        }
        /// <summary>
        /// Derives a schema version as the number of "1" characters among the first 100 characters
        /// of PdvVersion_Vector. For example, a vector starting "11101" followed by zeros gives 4.
        /// With no rows, the 100-zero default gives 0, and with several rows the last one read
        /// wins.
        /// </summary>
        private async Task<int> ReadBDVersion()
        {
            string? path = _contextService.Path;
            string? guid = _contextService.Guid;
            string? ip = _contextService.Ip;
            int ver = 0;
            string strVec = new string('0', 100);

            try
            {
                string cnnPdv = $"{_contextService.MsSqlConn?.TrimEnd(';')};" +
                            $"Database={_contextService.PdvDbName}";
                await using (var conn = new SqlConnection(cnnPdv))
                {
                    await conn.OpenAsync();

                    string cData = "SELECT PdvVersion_Vector FROM PdvVersion;";

                    await using (var comm = new SqlCommand(cData, conn))
                    using (SqlDataReader reader = await comm.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            strVec = await reader.GetFieldValueAsync<string>(0);
                        }
                        await reader.CloseAsync();
                        await conn.CloseAsync();

                        // A vector shorter than 100 characters makes Substring throw at the first
                        // missing position. The catch logs it and the count reached so far is
                        // returned. For example, "111" returns 3.
                        for (int i = 0; i < 100; i++)
                        {
                            if (strVec.Substring(i, 1) == "1")
                            {
                                ver++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "ReadBDVersion - {ex} -- SessionID: {guid} ip: {ip} path: {path}", ex.Message, guid, ip, path);
            }

            return ver;
        }
        /// <summary>
        /// Turns a list into a DataTable with one column per public property of T and one row per
        /// item. An empty list gives a table with columns and no rows, on which Compute returns
        /// DBNull.
        /// </summary>
        private DataTable ListOfToDatatable<T>(IList<T> list)
        {
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(typeof(T));
            DataTable table = new DataTable();
            for (int i = 0; i < props.Count; i++)
            {
                PropertyDescriptor prop = props[i];
                // Nullable property types are unwrapped to their underlying type, because
                // DataTable columns cannot be Nullable. Null values are stored as DBNull.Value
                // instead.
                table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            }
            object[] values = new object[props.Count];
            foreach (T item in list)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = props[i].GetValue(item) ?? DBNull.Value;
                }
                table.Rows.Add(values);
            }
            return table;
        }
        /// <summary>
        /// Reads a whole catalog table by short name and, for plu, emp and pos, replaces the
        /// matching index field. Failures are logged and return whatever the table holds, and the
        /// index keeps its earlier contents.
        /// </summary>
        private async Task<DataTable> CatDataTable(string dtName)
        {
            string? path = _contextService.Path;
            string? guid = _contextService.Guid;
            string? ip = _contextService.Ip;

            DataTable dt = new DataTable();

            try
            {

                string cnnPdv = $"{_contextService.MsSqlConn?.TrimEnd(';')};" +
                $"Database={_contextService.PdvDbName}";

                var tableName = "";

                // Only the four short names map to a table. Any other name returns an empty table
                // without querying or touching an index.
                switch (dtName)
                {
                    case "plu":
                        tableName = "PdvPlu";
                        break;
                    case "emp":
                        tableName = "PdvEmp";
                        break;
                    case "pos":
                        tableName = "PdvPos";
                        break;
                    case "prm":
                        tableName = "PdvPrm";
                        break;
                    default:
                        return dt;
                }

                // The table name comes only from the fixed switch above, never from the caller's
                // text.
                string query = $"SELECT * FROM {tableName}";

                await using (var conn = new SqlConnection(cnnPdv))
                await using (var comm = new SqlCommand(query, conn))
                {
                    comm.CommandType = CommandType.Text;

                    // SqlDataAdapter.Fill opens and closes the connection itself. It runs on a
                    // thread-pool task because Fill has no asynchronous form.
                    using (SqlDataAdapter sda = new SqlDataAdapter(comm))
                        await Task.Run(() => sda.Fill(dt));
                }

                // The trimmed table from SubsFuncsGeneric.Trim_Datatable is the one that is both
                // indexed and returned.
                dt = SubsFuncsGeneric.Trim_Datatable(dt);

                // The new index is built with column 0 as the key column passed to BuildIndex. The
                // prm table gets no index and is read row by row in InsertOrder.
                switch (dtName)
                {
                    case "plu":
                        idxPlu = SubsFuncsGeneric.BuildIndex(dt, 0);
                        break;
                    case "emp":
                        idxEmp = SubsFuncsGeneric.BuildIndex(dt, 0);
                        break;
                    case "pos":
                        idxPos = SubsFuncsGeneric.BuildIndex(dt, 0);
                        break;
                }



            }
            catch (Exception ex)
            {
                // The log names the catalog that failed. The returned table may be empty or partly
                // filled, and an empty emp index makes every server lookup in InsertOrder fail.
                _logger.LogCritical(ex, "CatDataTable - {dtName} {ex} -- SessionID: {guid} ip: {ip} path: {path}", dtName, ex.Message, guid, ip, path);
            }

            return dt;
        }



    }

}
