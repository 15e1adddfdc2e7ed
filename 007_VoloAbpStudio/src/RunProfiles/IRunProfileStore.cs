/*
 * Contract for getting a RunProfileInfo by path and invalidating that path's entry.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.RunProfiles;

public interface IRunProfileStore
{
    Task<RunProfileInfo> GetAsync(string path);

    Task InvalidateAsync(string path);
}
