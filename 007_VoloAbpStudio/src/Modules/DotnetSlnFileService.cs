/*
 * Creates empty solution files from a rendered template and adds projects to existing solutions by
 * delegating to the solution file modifier service.
 */
using System.Threading.Tasks;
using Volo.Abp.Studio.Solution;
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Modules;

public class DotnetSlnFileService : StudioDomainServiceBase, IDotnetSlnFileService
{
    private readonly ITemplateRenderer _templateRenderer;
    private readonly IDotnetSlnFileModifierService _dotnetSlnFileModifierService;

    public DotnetSlnFileService(
        ITemplateRenderer templateRenderer,
        IDotnetSlnFileModifierService dotnetSlnFileModifierService)
    {
        _templateRenderer = templateRenderer;
        _dotnetSlnFileModifierService = dotnetSlnFileModifierService;
    }

    public async Task CreateAsync(string solutionFilePath)
    {
        // An existing file is never overwritten. The exception carries the path and is logged at
        // Information level.
        if (FileSystem.File.Exists(solutionFilePath))
        {
            throw new AbpStudioException(
                    "AbpStudio:FileAlreadyExists",
                    logLevel: Microsoft.Extensions.Logging.LogLevel.Information
                )
                .WithData("File", solutionFilePath);
        }

        // The whole content comes from the "Dotnet.Solution.Empty.sln" template and is written in
        // one call, which creates the file.
        var content = await _templateRenderer.RenderAsync("Dotnet.Solution.Empty.sln");
        await FileSystem.File.WriteAllTextAsync(solutionFilePath, content);
    }

    public async Task AddProjectAsync(string slnFilePath, string projectPath, string slnTargetFolder)
    {
        // All three arguments are passed through unchanged.
        await _dotnetSlnFileModifierService.AddProjectAsync(slnFilePath, projectPath, slnTargetFolder);
    }
}
