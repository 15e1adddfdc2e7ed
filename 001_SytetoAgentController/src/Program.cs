/*
 * Builds and runs the web host: Serilog logging from the shared environment logger factory,
 * controllers, the value storage, a state service with its own HttpClient, and the log-level and
 * debug-mode singletons, then JWT bearer authentication checked against the Platform settings. The
 * pipeline authenticates, then authorizes, then maps the controllers and the Prometheus metrics
 * endpoint.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Prometheus;
using Serilog;
using Syteto.AgentController.Business.Services.DebugMode.Interfaces;
using Syteto.AgentController.Business.Services.StateService.Interfaces;
using Syteto.AgentController.Business.Services.Storage.Interfaces;
using Syteto.AgentController.Services.DebugMode;
using Syteto.AgentController.Services.Logging;
using Syteto.AgentController.Services.Logging.Interfaces;
using Syteto.AgentController.Services.State;
using Syteto.AgentController.Services.Storage;

namespace Syteto.AgentController;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // The host logs through the environment logger factory, so its runtime level decides what is written.
        var loggerFactory = EnvironmentLoggerFactory.Default();
        // ForSerilog registers this logger's level switch in the factory, which is how a later
        // SetRuntimeLevel reaches the host's logger; dispose: true hands its disposal to the host.
        builder.Services.AddSerilog(loggerFactory.ForSerilog(loggerFactory.Level), dispose: true);

        builder.Services.AddControllers();
        builder.Services.AddSingleton<IValueStorage, LocalValueStorage>();
        // AddHttpClient registers StateService as a typed client, so each resolved instance gets a
        // factory-made HttpClient.
        builder.Services.AddHttpClient<IStateService, StateService>();
        builder.Services.AddSingleton<ILogLevelRuntimeController, EnvironmentLogLevelRuntimeController>();
        builder.Services.AddSingleton<IDebugModeController, DebugModeController>();

        // Accepts the access tokens the management platform issues, checked with its signing settings.
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options => options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = builder.Configuration["Platform:Issuer"],
                ValidAudience = builder.Configuration["Platform:Audience"],
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(builder.Configuration["Platform:SigningKey"] ?? string.Empty))
            });
        builder.Services.AddAuthorization();

        var app = builder.Build();
        // Authentication has to run before authorization so the bearer token's user is known when
        // access is checked.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.MapMetrics();
        app.Run();
    }
}
