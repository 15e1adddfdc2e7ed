/*
 * Gets solution info for a path and lets callers invalidate whatever is held for that path.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Solutions;

public interface ISolutionStore
{
    Task<SolutionInfo> GetAsync(string path);

    Task InvalidateAsync(string path);
}
