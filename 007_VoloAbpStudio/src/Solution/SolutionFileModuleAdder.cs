using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modules;

namespace Volo.Abp.Studio.Solution;

/// <summary>
/// Adds every project of a module's folder to the target module's .sln (the file beside its
/// .abpmdl), in a solution folder named after the module.
/// </summary>
public class SolutionFileModuleAdder : ISolutionFileModuleAdder, ITransientDependency
{
    private readonly IDotnetSlnFileModifierService _dotnetSlnFileModifierService;

    public IFileSystem FileSystem { get; set; } = null!;

    public SolutionFileModuleAdder(IDotnetSlnFileModifierService dotnetSlnFileModifierService)
    {
        _dotnetSlnFileModifierService = dotnetSlnFileModifierService;
    }

    public async Task AddAsync(string targetModule, string moduleName, string moduleFolder)
    {
        var slnFilePath = ModuleHelper.CalculateDotnetSlnFilePath(targetModule);
        if (!FileSystem.File.Exists(slnFilePath))
        {
            throw new AbpStudioException("AbpStudio:SolutionNotFound")
                .WithData("ModulePath", targetModule);
        }

        foreach (var projectPath in FileSystem.Directory.GetFiles(moduleFolder, "*.csproj", SearchOption.AllDirectories))
        {
            await _dotnetSlnFileModifierService.AddProjectAsync(slnFilePath, projectPath, moduleName);
        }
    }
}
