// Stands in for the framework's namespaces Volo.Abp.Internal.Telemetry.Activity, .Activity.Contracts and
// .Activity.Providers: the activity context and the enrichers that add properties to it. The null
// telemetry service never calls them.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Internal.Telemetry.Activity.Contracts;

namespace Volo.Abp.Internal.Telemetry.Activity
{
    public class ActivityContext
    {
        /// <summary>The properties of the activity being recorded.</summary>
        public Dictionary<string, object> Current { get; } = new();
    }
}

namespace Volo.Abp.Internal.Telemetry.Activity.Contracts
{
    public interface ITelemetryActivityEventEnricher
    {
        Task EnrichAsync(Activity.ActivityContext context);
    }
}

namespace Volo.Abp.Internal.Telemetry.Activity.Providers
{
    public abstract class TelemetryActivityEventEnricher : ITelemetryActivityEventEnricher, ITransientDependency
    {
        protected IServiceProvider ServiceProvider { get; }

        protected TelemetryActivityEventEnricher(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public Task EnrichAsync(Activity.ActivityContext context) => ExecuteAsync(context);

        protected abstract Task ExecuteAsync(Activity.ActivityContext context);
    }
}
