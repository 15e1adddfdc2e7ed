/*
 * Declares creating a .sln file and adding a project to it, placed under the src folder by
 * default.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Modules
{
    public interface IDotnetSlnFileService
    {
        Task CreateAsync(string solutionFilePath);
        
        public Task AddProjectAsync(string slnFile, string projectPath, string slnTargetFolder = "src");
    }
}
