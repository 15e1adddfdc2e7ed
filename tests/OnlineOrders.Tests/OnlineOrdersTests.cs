/*
 * Integration tests that run the online-orders web API in-process through WebApplicationFactory
 * against a TdsServer loaded from schema.sql and seed.sql, then check its HTTP answers and the
 * rows it writes. ApiFixture is shared by every test in OnlineOrdersTests through IClassFixture,
 * so the database, the temp update folder and the base factory persist from test to test, and a
 * test that changes shared rows puts them back in finally. Requests go through clients carrying
 * the ApiKey header. With derives factories with overridden settings for the refusal and failure
 * cases. Scalar queries the database directly to confirm what the API saved.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using DalbeVel.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SqlServerStandIn;
using VallaRix.Interfaces;
using VallaRix.Models;
using Xunit;

namespace OnlineOrders.Tests
{
    /// <summary>
    /// The SQL Server stand-in loaded with 004's schema and seed.sql, and the API over it.
    /// </summary>
    public sealed class ApiFixture : IDisposable
    {
        // The key whose salted hash ships as ApiKeyHash in 002's appsettings.json.
        public const string ApiKey = "sample-api-key";
        /// <summary>
        /// One server per fixture; its ConnectionString is both injected into the API and used by
        /// Scalar, so the tests read the very rows the API wrote.
        /// </summary>
        public TdsServer Sql { get; } = new TdsServer();
        /// <summary>
        /// Given to the API as UpdateUrl; it holds version.txt, and Dispose deletes it together
        /// with anything a test added.
        /// </summary>
        public string UpdateFolder { get; } = Directory.CreateTempSubdirectory().FullName;
        public WebApplicationFactory<Program> Factory { get; }

        public ApiFixture()
        {
            // Both scripts are read from the test output folder (AppContext.BaseDirectory), so
            // they must be copied there; the seed supplies the items, boards, categories and staff
            // the tests assert on.
            Sql.Start(0, Path.Combine(AppContext.BaseDirectory, "schema.sql"), Path.Combine(AppContext.BaseDirectory, "seed.sql"));
            // The plain update check is compared against this file, and the update test expects
            // 204 with it in place.
            File.WriteAllText(Path.Combine(UpdateFolder, "version.txt"), "1.0.0");
            // Overrides the API's configured connection string and update location with this
            // fixture's database and folder.
            Factory = With(new WebApplicationFactory<Program>(), ("ConnectionStrings:MsSqlConn", Sql.ConnectionString), ("UpdateUrl", UpdateFolder));
        }

        /// <summary>
        /// Each (Key, Value) becomes one UseSetting on a new derived factory, leaving the base
        /// unchanged; the caller owns the result and disposes it, as the tests do with using.
        /// Example: With(Factory, ("Cashier", "77")) runs the API with cashier 77 for that factory
        /// only.
        /// </summary>
        public static WebApplicationFactory<Program> With(WebApplicationFactory<Program> factory, params (string Key, string Value)[] settings) =>
            factory.WithWebHostBuilder(builder => { foreach (var (key, value) in settings) builder.UseSetting(key, value); });

        /// <summary>
        /// key: null sends no ApiKey header at all, which the key test expects to answer 401, while
        /// a wrong value answers 403.
        /// </summary>
        public HttpClient Client(WebApplicationFactory<Program>? factory = null, string? key = ApiKey)
        {
            var client = (factory ?? Factory).CreateClient();
            if (key != null)
                client.DefaultRequestHeaders.Add("ApiKey", key);
            return client;
        }

        public object? Scalar(string sql, string? value = null)
        {
            using var connection = new SqlConnection(Sql.ConnectionString);
            connection.Open();
            using var command = new SqlCommand(sql, connection);
            if (value != null)
            {
                command.Parameters.AddWithValue("@v", value);
            }

            return command.ExecuteScalar();
        }

        /// <summary>
        /// Disposes the API before the database it talks to, then removes the update folder
        /// recursively.
        /// </summary>
        public void Dispose()
        {
            Factory.Dispose();
            Sql.Dispose();
            Directory.Delete(UpdateFolder, true);
        }
    }

    /// <summary>
    /// xUnit builds a new instance per test, so _client is recreated each time while the fixture's
    /// database state carries over.
    /// </summary>
    public class OnlineOrdersTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _f;
        private readonly HttpClient _client;

        public OnlineOrdersTests(ApiFixture fixture)
        {
            _f = fixture;
            _client = fixture.Client();
        }

        /// <summary>
        /// Fails the test unless the route answers 200, then deserializes the JSON array into T.
        /// </summary>
        private async Task<List<T>> GetList<T>(string path)
        {
            var response = await _client.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (await response.Content.ReadFromJsonAsync<List<T>>())!;
        }

        /// <summary>
        /// Joins each item's plu with commas, e.g. items 100, 101 and 200 give "100,101,200"; the
        /// category routes are read as PLUVista too, so their codes also come through plu.
        /// </summary>
        private static string Codes(IEnumerable<PLUVista> plus) => string.Join(",", plus.Select(p => p.plu));

        /// <summary>
        /// Default body: client C1 named Ana, no payments, and one line of PLU 100 at 2 x 50 = 100
        /// with tax 16, a comment and one modifier.
        /// </summary>
        private static object Order(string order, object? plus = null, string? server = null, object? client = null) => new
        {
            Order = order,
            Server = server,
            Client = client ?? new[] { new { ClientId = "C1", Name = "Ana" } },
            Payments = Array.Empty<object>(),
            Plus = plus ?? new[] { new { Plu = "100", Quantity = 2, UnitPrice = 50, SubTotal = 100, Tax = 16, Comments = "sin cebolla", SubPlus = new[] { new { Description = "Extra queso", SubTotal = 10, Tax = 1.6 } } } }
        };

        [Fact]
        public async Task Plu_catalogue_filters_by_prefix_and_keeps_special_and_modifier_items_apart()
        {
            // Item 300 appears only with mods=1; specialplus returns 910, which neither list
            // includes.
            Assert.Equal("100,101,200", Codes(await GetList<PLUVista>("/api/v1/plus")));
            Assert.Equal("100,101,200,300", Codes(await GetList<PLUVista>("/api/v1/plus?mods=1")));
            // A code segment returns exactly one item here, with its long name, price, tax and
            // category.
            var plu = Assert.Single(await GetList<PLUVista>("/api/v1/plus/20"));
            Assert.Equal(("Refresco de cola", 20m, 16m, "C2"), (plu.nombre_largo, plu.precio, plu.iva, plu.categoria));
            Assert.Equal("910", Codes(await GetList<PLUVista>("/api/v1/specialplus")));
        }

        [Fact]
        public async Task Categories_sub_categories_and_the_items_of_a_category_at_an_amount()
        {
            Assert.Equal("C1,C2", Codes(await GetList<PLUVista>("/api/v1/plus/categories")));
            Assert.Equal("SB1,SB2", Codes(await GetList<PLUVista>("/api/v1/plus/sub-categories")));
            // The trailing segment is an amount: every C1 item comes back with precio equal to it,
            // 12.5.
            var items = await GetList<PLUVista>("/api/v1/plus/categories/C1/12.5");
            Assert.Equal("100,101", Codes(items));
            Assert.All(items, i => Assert.Equal(12.5m, i.precio));
        }

        [Fact]
        public async Task Connection_test_answers_a_text()
        {
            Assert.StartsWith("Conexion correcta", await _client.GetStringAsync("/api/v1/plus/test"));
        }

        [Fact]
        public async Task Board_presets_lay_out_both_tabs_and_the_catalog()
        {
            var cells = await GetList<ItemTableroVistaAndroid>("/api/v1/presets/1");
            // 3 x 3 less the two cells covered by the double horizontal and double vertical ones.
            Assert.Equal("0:0 0:2 1:0 1:1 1:2 2:1 2:2", string.Join(" ", cells.Select(c => $"{c.row}:{c.column}")));
            // Cell 0:0 spans one row and two columns, is bold and carries item 100; cell 0:2 shows
            // an image for category C2; cell 1:0 spans two rows for item 101.
            Assert.Equal((1, 2, "#ff0000", "100", true), (cells[0].row_span, cells[0].column_span, cells[0].color_image, cells[0].item_aspecto!.plu_vista.plu, cells[0].letra_negrita));
            Assert.Equal(("refresco.png", "C2"), (cells[1].color_image, cells[1].item_aspecto!.categoria_plu.plu));
            Assert.Equal((2, 1, "101"), (cells[2].row_span, cells[2].column_span, cells[2].item_aspecto!.plu_id));
            // Cell 1:1 is returned but empty.
            Assert.False(cells[3].has_item);

            // Route for the other tab of board 1: its first cell is coloured #0000ff and its
            // second is empty.
            var second = await GetList<ItemTableroVistaAndroid>("/api/v1/presets/secondboard/1");
            Assert.Equal(("#0000ff", false), (second[0].color_image, second[1].has_item));

            // The catalogue lists boards 1 and 2; with an id it returns only that board.
            Assert.Equal("1,2", string.Join(",", (await GetList<TableroVistaCatalogo>("/api/v1/presets/catalog")).Select(t => t.id)));
            Assert.Equal("Tablero bebidas", Assert.Single(await GetList<TableroVistaCatalogo>("/api/v1/presets/catalog/2")).descripcion);
        }

        [Fact]
        public async Task Board_double_cell_spans_two_rows_and_columns_over_its_extensions()
        {
            // Board 2 comes back as a single 2 x 2 cell; the cells it extends over are not
            // returned separately.
            var cell = Assert.Single(await GetList<ItemTableroVistaAndroid>("/api/v1/presets/2"));
            Assert.Equal((2, 2, 3, "#00ffff"), (cell.row_span, cell.column_span, cell.view_type, cell.color_image));
        }

        [Fact]
        public async Task Status_answers_version_and_build()
        {
            // The body is a JSON string, so the pattern includes its quotes; two spaces separate
            // the version from the build.
            Assert.Matches(@"^""Version: \d+\.\d+\.\d+  build: \d+""$", await _client.GetStringAsync("/api/v1/maintenance/status"));
        }

        [Fact]
        public async Task Update_check_is_empty_when_current_and_announces_a_newer_version()
        {
            Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/api/v1/maintenance/update")).StatusCode);

            string published = Path.Combine(_f.UpdateFolder, "newer.txt");
            File.WriteAllText(published, "99.1");
            // UpdateApp is built directly with a file: URI to newer.txt as UpdateUrl, without the
            // HTTP route; 99.1 is reported as the newer version.
            var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["UpdateUrl"] = new Uri(published).AbsoluteUri }).Build();
            Assert.Equal("Actualizando a version 99.1", await new UpdateApp(NullLogger<UpdateApp>.Instance, settings).CheckUpdate());
        }

        [Fact]
        public async Task Order_is_saved_with_its_bill_number_and_lines()
        {
            // No Server, Cashier, SalesType, OrderComments or PaymentTransactionId: settings stand in.
            var response = await _client.PostAsJsonAsync("/api/v1/orders", Order("W-1"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var saved = (await response.Content.ReadFromJsonAsync<OrderResponse>())!;
            // Folio, the bill number, is six digits and keys the account and its lines below.
            Assert.Matches(@"^\d{6}$", saved.Folio);

            // The account name is WEB plus the client id; Trim removes any trailing padding the
            // column returns.
            Assert.Equal("WEB C1", Convert.ToString(_f.Scalar("SELECT PdvCta_NomCta FROM PdvCta WHERE PdvCta_Cta = @v", saved.Folio))!.Trim());
            // The item, its modifier, its comment and the three reference lines (web order, payment folio and id).
            Assert.Equal(6, Convert.ToInt32(_f.Scalar("SELECT COUNT(*) FROM PdvCdx WHERE PdvCdx_Cta = @v", saved.Folio)));
            // Unfiltered, so ExecuteScalar gives the first client row's name, which must be Ana.
            Assert.Equal("Ana", _f.Scalar("SELECT PdvCli_Nom FROM PdvCli"));
        }

        [Fact]
        public async Task Order_refusals()
        {
            // Pairs the status with Msg from the body; a 204 has no body, so Msg is null then.
            async Task<(HttpStatusCode, string?)> Post(object order, HttpClient? client = null)
            {
                var response = await (client ?? _client).PostAsJsonAsync("/api/v1/orders", order);
                return (response.StatusCode, response.StatusCode == HttpStatusCode.NoContent ? null : (await response.Content.ReadFromJsonAsync<OrderResponse>())!.Msg);
            }

            Assert.Equal((HttpStatusCode.BadRequest, "Cuenta sin PLUS!"), await Post(Order("W-2", plus: Array.Empty<object>())));
            Assert.Equal((HttpStatusCode.BadRequest, "Mesero 99 no se encuentra"), await Post(Order("W-3", server: "99")));
            // An empty Client array answers 204 with no body.
            Assert.Equal((HttpStatusCode.NoContent, null), await Post(Order("W-4", client: Array.Empty<object>())));

            // With RegisterPayment on, the cashier from settings (77) is looked up and not found,
            // answering 400.
            using var payments = ApiFixture.With(_f.Factory, ("RegisterPayment", "true"), ("Cashier", "77"));
            Assert.Equal((HttpStatusCode.BadRequest, "Cajero 77 no se encuentra"), await Post(Order("W-5"), _f.Client(payments)));
        }

        [Fact]
        public async Task Order_writes_the_version_46_columns_only_from_version_46()
        {
            // Builds the 100-character vector with n leading ones, e.g. ones(3) is "111" followed
            // by 97 zeros; the count of ones is the version this test sets.
            string ones(int n) => new string('1', n).PadRight(100, '0');
            try
            {
                // At version 45 PdvCta_IepsCalc stays NULL; from 46 the API writes 0.
                foreach (var (version, iepsCalc) in new[] { (45, "null"), (46, "0") })
                {
                    _f.Scalar("UPDATE PdvVersion SET PdvVersion_Vector = @v", ones(version));
                    var saved = (await (await _client.PostAsJsonAsync("/api/v1/orders", Order($"V-{version}"))).Content.ReadFromJsonAsync<OrderResponse>())!;
                    Assert.Equal(200, saved.Status);
                    var value = _f.Scalar("SELECT PdvCta_IepsCalc FROM PdvCta WHERE PdvCta_Cta = @v", saved.Folio);
                    // A SQL NULL arrives as DBNull and is mapped to "null", so both cases compare
                    // as strings.
                    Assert.Equal(iepsCalc, value is DBNull ? "null" : Convert.ToDecimal(value).ToString("0"));
                }
            }
            finally
            {
                // Restores 46 ones even after a failed assertion, since later tests share this
                // database.
                _f.Scalar("UPDATE PdvVersion SET PdvVersion_Vector = @v", ones(46));
            }
        }

        [Fact]
        public async Task Every_route_refuses_a_missing_or_wrong_api_key()
        {
            string[] routes = { "plus", "plus/100", "specialplus", "plus/categories", "plus/sub-categories", "plus/categories/C1/1", "plus/test",
                "presets/1", "presets/secondboard/1", "presets/catalog", "presets/catalog/1", "maintenance/status", "maintenance/update", "orders" };
            // No header answers 401 Unauthorized; a wrong key answers 403 Forbidden.
            foreach (var (key, expected) in new[] { ((string?)null, HttpStatusCode.Unauthorized), ("wrong", HttpStatusCode.Forbidden) })
            {
                var client = _f.Client(key: key);
                foreach (string route in routes)
                {
                    // orders is the only POST route; the others are read with GET.
                    var response = route == "orders" ? await client.PostAsJsonAsync("/api/v1/orders", Order("K")) : await client.GetAsync("/api/v1/" + route);
                    Assert.True(expected == response.StatusCode, $"{route} without a valid key: {response.StatusCode}");
                }
            }
        }

        [Fact]
        public async Task A_failing_read_answers_404()
        {
            // Port 0 lets the OS choose a free loopback port; stopping the listener leaves nothing
            // listening there.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // Connect Timeout=2 keeps each failing read short; every route listed below must then
            // answer 404.
            using var unreachable = ApiFixture.With(_f.Factory, ("ConnectionStrings:MsSqlConn", $"Data Source=127.0.0.1,{port};User ID=sa;Password=x;Encrypt=False;Connect Timeout=2"));
            var client = _f.Client(unreachable);
            foreach (string route in new[] { "plus", "specialplus", "plus/categories", "plus/test", "presets/1", "presets/catalog" })
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/" + route)).StatusCode);
        }

        [Fact]
        public async Task Services_without_a_route_read_items_tables_and_the_category_tree()
        {
            // A scope lets scoped services be resolved outside any request.
            using var scope = _f.Factory.Services.CreateScope();
            var services = scope.ServiceProvider;

            // Items for "1" are 100 and 101 with prices 50 and 75, tax 16 and modifier preset MOD
            // after trimming.
            var plus = (await services.GetRequiredService<IPlusOnlineOrders>().ReadPlusAsync("1"))!;
            Assert.Equal("100:50:16:MOD,101:75:16:MOD", string.Join(",", plus.Select(p => $"{p!.plu}:{p.price1:0}:{p.salestax:0}:{p.modifierspreset!.Trim()}")));

            var tables = services.GetRequiredService<ITablesOnlineOrders>();
            Assert.Equal(16m, Assert.Single((await tables.ReadTaxAsync())!)!.Percent);
            Assert.Equal(("Mostrador", 1), Assert.Single((await tables.ReadSalesTypeAsync())!) is { } s ? (s.Description, s.PriceTable) : default);

            var categories = services.GetRequiredService<ICategoriesOnlineOrders>();
            // An empty filter returns the whole tree of super-categories, categories and
            // sub-categories; C2 has no sub-categories.
            var tree = (await categories.ReadCategoriesAsync(""))!;
            Assert.Equal("S1[C1[SB1,SB2]] S2[C2[]]", string.Join(" ", tree.Select(s => $"{s!.SuperCategory}[{string.Join(",", s.Categories.Select(c => $"{c.Category}[{string.Join(",", c.SubCategories.Select(b => b.SubCategory))}]"))}]")));
            // Filtering by C2 leaves only its super-category, S2.
            Assert.Equal("S2", Assert.Single((await categories.ReadCategoriesAsync("C2"))!)!.SuperCategory);
        }
    }
}
