/*
 * Contract that finds a launch url string from the file at a path.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Packages.Modifying;

public interface ILaunchSettingsFileManager
{
    Task<string> FindLaunchUrlAsync(string path);
}
