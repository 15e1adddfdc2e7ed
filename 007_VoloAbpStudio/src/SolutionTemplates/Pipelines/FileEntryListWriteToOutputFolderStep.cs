/*
 * Writes the generated in-memory file entries to disk under the template's output folder. It first
 * checks every target path and throws if any file already exists. Then it creates the directory
 * entries and writes the file contents in parallel. ExecuteAsync uses the variant that calls
 * System.IO directly, while CreateFilesDevAsync does the same work through an injected
 * IFileSystem.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class FileEntryListWriteToOutputFolderStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithOutputFolderAndSolutionName template)
        {
            return;
        }

        await CreateFilesProdAsync(context, template);
    }

    private async Task CreateFilesDevAsync(SolutionBuildPipelineContext context, ITemplateConfigWithOutputFolderAndSolutionName templateConfig)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();

        // Every path is checked before anything is written, so a conflict aborts with no partial
        // output.
        foreach (var file in context.Files)
        {
            var outputPath = CombineOutputPath(fileSystem, templateConfig, file);

            if (fileSystem.File.Exists(outputPath))
            {
                throw new AbpStudioException("AbpStudio:FileAlreadyExists", logLevel: LogLevel.Information).WithData("File", outputPath);
            }
        }

        // Directory entries are created first, so the folders they describe exist before the
        // concurrent file writes start.
        foreach (var file in context.Files.Where(f => f.IsDirectory))
        {
            fileSystem.Directory.CreateDirectory(CombineOutputPath(fileSystem, templateConfig, file));
        }

        await Parallel.ForEachAsync(
            context.Files.Where(f => !f.IsDirectory),
            async (file, cancellationToken) =>
            {
                await fileSystem.File.WriteAllBytesAsync(CombineOutputPath(fileSystem, templateConfig, file), file.Bytes, cancellationToken);
            }
        );
    }

    private async Task CreateFilesProdAsync(SolutionBuildPipelineContext context, ITemplateConfigWithOutputFolderAndSolutionName templateConfig)
    {
        // Same pre-check as in CreateFilesDevAsync: one existing file stops the whole write before
        // anything touches the disk.
        foreach (var file in context.Files)
        {
            var outputPath = CombineOutputPath(null, templateConfig, file);

            if (File.Exists(outputPath))
            {
                throw new AbpStudioException("AbpStudio:FileAlreadyExists", logLevel: LogLevel.Information).WithData("File", outputPath);
            }
        }

        // Directories are created sequentially before the parallel writes, so files listed inside
        // them have an existing parent.
        foreach (var file in context.Files.Where(f => f.IsDirectory))
        {
            System.IO.Directory.CreateDirectory(CombineOutputPath(null, templateConfig, file));
        }

        await Parallel.ForEachAsync(
            context.Files.Where(f => !f.IsDirectory),
            async (file, cancellationToken) =>
            {
                await File.WriteAllBytesAsync(CombineOutputPath(null, templateConfig, file), file.Bytes, cancellationToken);
            }
        );
    }

    /// <summary>
    /// Example: OutputFolder "C:\out" with entry "/src/App/Program.cs" gives
    /// "C:\out\src\App\Program.cs" on Windows.
    /// </summary>
    private string CombineOutputPath(IFileSystem? fileSystem, ITemplateConfigWithOutputFolderAndSolutionName templateConfig, FileEntry file)
    {
        return Path.Combine(templateConfig.OutputFolder, NormalizePath(file.Name));
    }

    private string NormalizePath(string path)
    {
        // The leading "/" has to go: Path.Combine discards the output folder when its second
        // argument is rooted.
        return path.RemovePreFix("/").Replace('/', Path.DirectorySeparatorChar);
    }
}
