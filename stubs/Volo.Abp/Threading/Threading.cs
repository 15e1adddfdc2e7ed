// Stands in for the framework's namespace Volo.Abp.Threading: the ambient cancellation token and running
// an async method synchronously.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Threading;

public interface ICancellationTokenProvider
{
    CancellationToken Token { get; }
}

/// <summary>A command-line program has no request to cancel with, so the token is never cancelled.</summary>
public class NullCancellationTokenProvider : ICancellationTokenProvider, ISingletonDependency
{
    public CancellationToken Token => CancellationToken.None;
}

public static class AsyncHelper
{
    public static void RunSync(Func<Task> action)
    {
        Task.Run(action).GetAwaiter().GetResult();
    }
}
