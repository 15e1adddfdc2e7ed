// Stands in for the framework's SemaphoreSlim extension methods (kept in namespace System.Threading).
namespace System.Threading;

public static class AbpSemaphoreSlimExtensions
{
    /// <summary>Waits for the semaphore; disposing the result releases it.</summary>
    public static async Task<IDisposable> LockAsync(this SemaphoreSlim semaphore)
    {
        await semaphore.WaitAsync();
        return new Releaser(semaphore);
    }

    public static IDisposable Lock(this SemaphoreSlim semaphore)
    {
        semaphore.Wait();
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private SemaphoreSlim _semaphore = semaphore;

        public void Dispose()
        {
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}
