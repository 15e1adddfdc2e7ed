/*
 * Adds CLI session details to the current telemetry activity context: the session type, a fresh
 * random session id, and whether this is the first session, judged by the activity storage file
 * being absent.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Internal.Telemetry.Activity;
using Volo.Abp.Internal.Telemetry.Activity.Contracts;
using Volo.Abp.Internal.Telemetry.Activity.Providers;
using Volo.Abp.Internal.Telemetry.Constants;
using Volo.Abp.Internal.Telemetry.Constants.Enums;

namespace Volo.Abp.Studio.Cli.Telemetry;

/// <summary>
/// Exposed only as ITelemetryActivityEventEnricher, so it is resolved through that interface.
/// </summary>
[ExposeServices(typeof(ITelemetryActivityEventEnricher))]
public class TelemetryCliSessionProvider(IServiceProvider serviceProvider)
    : TelemetryActivityEventEnricher(serviceProvider)
{
    protected override Task ExecuteAsync(ActivityContext context)
    {
        context.Current["SessionType"] = SessionType.AbpCli;
        // A new Guid is made on every call, so no two calls share a SessionId.
        context.Current["SessionId"] = Guid.NewGuid();
        // True only while the activity storage file does not exist; once that file exists, later
        // calls report false.
        context.Current["IsFirstSession"] = !File.Exists(TelemetryPaths.ActivityStorage);

        return Task.CompletedTask;
    }
}
