/*
 * Declares extension management: creating and updating extensions from a local solution path or a
 * remote version, deleting by name, listing those that need updates, and naming default assemblies
 * that were not loaded.
 */
namespace Volo.Abp.Studio.Extensions;

public interface IExtensionManager
{
    Task CreateLocalExtensionAsync(string name, string solutionPath);

    Task CreateRemoteExtensionAsync(string name, string version);

    Task UpdateLocalExtensionAsync(string oldName, string name, string solutionPath);

    Task UpdateRemoteExtensionAsync(string oldName, string name, string version);

    Task DeleteExtensionAsync(string name);

    Task<IList<ExtensionWithNewVersionInfo>> GetExtensionsThatRequireUpdatesAsync();

    IList<string> GetNotLoadedDefaultExtensionAssemblyNames();
}
