/*
 * Contract that adds a project to a .sln file, under folder src by default, and removes a project
 * by name from given file content, returning a string.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Solution;

public interface IDotnetSlnFileModifierService
{
    Task AddProjectAsync(string slnFile, string projectPath, string slnTargetFolder = "src");

    Task<string> RemoveProjectFromContentAsync(string fileContent, string projectName);
}
