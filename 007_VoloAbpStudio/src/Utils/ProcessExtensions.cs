using System.Diagnostics;

namespace Volo.Abp.Studio.Utils;

public static class ProcessExtensions
{
    /// <summary>
    /// Releases the process handle; a process that has already gone away makes no error.
    /// </summary>
    public static void DisposeAndHideExceptions(this Process process)
    {
        try
        {
            process.Dispose();
        }
        catch
        {
        }
    }
}
