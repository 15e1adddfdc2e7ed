/*
 * Contract for arranging folders and applications inside the run profile at a path.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.RunProfiles;

public interface IRunProfileManager
{
    Task CreateFolderAsync(string profilePath, string folderPath);
    
    Task RenameFolderAsync(string profilePath, string folderPath, string name);
    
    Task DeleteFolderAsync(string profilePath, string folderPath);
    
    Task MoveFolderAsync(string profilePath, string folderPath, string toFolderPath);

    /// <summary>
    /// folderPath defaults to null here, while MoveFolderAsync must be given its destination.
    /// </summary>
    Task MoveApplicationAsync(string profilePath, string applicationName, string folderPath = null);
}
