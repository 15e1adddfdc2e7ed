/*
 * Holds a module's path and optional folder, where a blank folder means the module sits at the
 * root.
 */
namespace Volo.Abp.Studio.Solutions;

public class SolutionModuleInfo
{
    public string Path { get; }
    public string? Folder { get; }

    public SolutionModuleInfo(string path, string? folder)
    {
        Path = path;
        Folder = folder;
    }
}
