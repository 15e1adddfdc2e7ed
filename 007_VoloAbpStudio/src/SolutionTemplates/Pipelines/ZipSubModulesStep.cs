/*
 * Turns each direct subfolder of the output folder's "_templates" directory into a .zip archive
 * beside it, then deletes the subfolder. GetModulesAsync finds the subfolders and returns an empty
 * list when the template config has no output folder or the directory does not exist. ExecuteAsync
 * resolves the file system and zipper from the context's services and archives the folders one at
 * a time.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Helpers.Zipping;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class ZipSubModulesStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        
        var modules = await GetModulesAsync(context, fileSystem);
        
        if (!modules.Any())
        {
            return;
        }
        
        var zipper = context.ServiceProvider.GetRequiredService<IZipFileHelper>();
        
        foreach (var module in modules)
        {
            // For example, _templates/Foo becomes _templates/Foo.zip.
            var zipFileFullPath = module + ".zip";
            await zipper.ArchiveAsync(module, zipFileFullPath);
            // Runs only after ArchiveAsync completes; if archiving throws, the folder is kept.
            fileSystem.Directory.Delete(module, true);
        }
    }

    private async Task<List<string>> GetModulesAsync(SolutionBuildPipelineContext context, IFileSystem fileSystem)
    {
        var modulesContainerFolderName = "_templates";
        
        // A config that does not expose an output folder yields no modules.
        if (context.TemplateConfig is not ITemplateConfigWithOutputFolderAndSolutionName templateConfig)
        {
            return new List<string>();
        }
        
        var modulesContainerFolder = fileSystem.Path.Combine(templateConfig.OutputFolder, modulesContainerFolderName);

        if (!fileSystem.Directory.Exists(modulesContainerFolder))
        {
            return new List<string>();
        }
        
        return fileSystem.Directory.GetDirectories(modulesContainerFolder).ToList();
    }
}
