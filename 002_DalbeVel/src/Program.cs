using DalbeVel.Extensions;
using DalbeVel.Interfaces;
using DalbeVel.Services;
using LordaTec_SiePdv_Online_Orders_PublicVariables;
using LordaTec_SiePdv_Online_Orders_PublicVariables.Interfaces;
using Serilog;
using VallaRix.Interfaces;
using VallaRix.Services;

var builder = WebApplication.CreateBuilder(args);

// Serilog is the host's logger; StatusController flushes it before the process ends.
builder.Services.AddSerilog((services, logger) => logger.ReadFrom.Configuration(builder.Configuration).WriteTo.Console());

builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddOutputCache(options => options.AddPolicy("NoCache", policy => policy.NoCache()));
builder.Services.ConfigureCors();

builder.Services.AddSingleton(new PublicVariables { DebugMode = builder.Configuration.GetValue<bool>("DebugMode") });
// The context and every service that reads it live per request.
builder.Services.AddScoped<IContextService, ContextService>();
builder.Services.AddScoped<IPlusOnlineOrders, PlusOnlineOrders>();
builder.Services.AddScoped<ITablesOnlineOrders, TablesOnlineOrders>();
builder.Services.AddScoped<IOrdersOnlineOrders, OrdersOnlineOrders>();
builder.Services.AddScoped<ICategoriesOnlineOrders, CategoriesOnlineOrders>();
builder.Services.AddScoped<IBackendPdvOnlineOrders, BackendPdvOnlineOrders>();
builder.Services.AddSingleton<IUpdateApp, UpdateApp>();

var app = builder.Build();

app.UseCors("CorsPolicy");
app.UseOutputCache();
app.MapControllers();

app.Run();

/// <summary>
/// Public so that tests can host the program with WebApplicationFactory.
/// </summary>
public partial class Program { }
