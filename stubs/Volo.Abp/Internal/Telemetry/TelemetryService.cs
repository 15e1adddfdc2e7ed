// Stands in for the framework's namespace Volo.Abp.Internal.Telemetry: the telemetry service. This
// stand-in records and sends nothing; tracking an activity only hands back a no-op scope.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Internal.Telemetry;

public interface ITelemetryService
{
    IAsyncDisposable TrackActivityAsync(string activityName, Action<Dictionary<string, object>> additionalProperties = null);
}

public class NullTelemetryService : ITelemetryService, ISingletonDependency
{
    public IAsyncDisposable TrackActivityAsync(string activityName, Action<Dictionary<string, object>> additionalProperties = null)
    {
        return NullScope.Instance;
    }

    private sealed class NullScope : IAsyncDisposable
    {
        public static readonly NullScope Instance = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
