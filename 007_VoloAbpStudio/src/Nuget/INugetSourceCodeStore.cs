/*
 * Contract that resolves string paths for a named package's source code or contents, each with an
 * optional version defaulting to null.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Nuget;

public interface INugetSourceCodeStore
{
    Task<string> GetSourceCodePathAsync(string name, string version = null, bool includeNightly = false);
    
    Task<string> GetContentsPathAsync(string packageId, string version = null);
}
