/*
 * Loads a template's contents into context.Files as a FileEntryList. Configs that target an
 * existing solution are searched for under that solution's directory: first a "_templates" zip,
 * then a "_templates" folder. Other configs resolve the template inside a loaded studio extension,
 * which is either a local solution or the NuGet cache. A zip source is extracted to a temporary
 * directory, read, and then deleted. Every entry path is made relative to the template root and
 * normalized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Studio.Collections;
using Volo.Abp.Studio.Extensions;
using Volo.Abp.Studio.Helpers.Zipping;
using Volo.Abp.Studio.NuGet;
using Volo.Abp.Studio.SolutionTemplates.Common;
using Volo.Abp.Cli.ProjectBuilding.Files;
using static Volo.Abp.Studio.Extensions.StudioExtensionLoader;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class FileEntryListReadFromLocalDirectoryStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        // The independent-module case is tested first, so a config that also targets a solution
        // still reads from the extension.
        var templateDirectory = context.TemplateConfig switch
        {
            ITemplateConfigIndependentModule => GetTemplateDirectoryFromExtension(context), //Local or installed
            ITemplateConfigWithTargetSolution config => GetTemplateDirectoryFromSolution(config, context.TemplateName), //Local
            _ => GetTemplateDirectoryFromExtension(context) //Local or installed
        };

        context.Files = await GetEntriesFromFolderAsync(context, templateDirectory);
    }

    private string GetTemplateDirectoryFromSolution(ITemplateConfigWithTargetSolution config, string templateName)
    {
        // A zip takes precedence over a folder. If neither is found, the exception is logged at
        // Information level and reports only the part of the name after the last colon.
        return FindTemplateZipInSolution(config.TargetSolutionPath, templateName) ?? 
               FindTemplateDirectoryInSolution(config.TargetSolutionPath, templateName) ??
               throw new AbpStudioException("AbpStudio:ModuleTemplateNotFoundInSolution", logLevel: LogLevel.Information)
                       .WithData("FolderName", templateName.Split(':').Last())
                       .WithData("SlnDirectory", config.TargetSolutionPath);
    }

    private string GetTemplateDirectoryFromExtension(SolutionBuildPipelineContext context)
    {
        var extension = GetExtensions().FirstOrDefault(x => x.Name == context.ExtensionName);
        if (extension == null)
        {
            throw new AbpStudioException("AbpStudio:StudioExtensionNotFound", logLevel: LogLevel.Information)
                .WithData("Name", context.ExtensionName);
        }

        return GetTemplateDirectory(context, extension);
    }

    private string? FindTemplateDirectoryInSolution(string targetSolutionPath, string templateName)
    {
        // For example, "Group:my-module" gives "my-module". The search also accepts "my_module".
        var folderName = templateName.Split(':').Last();

        // The search is recursive and returns the first match in enumeration order, or null.
        return Directory.GetDirectories(Path.GetDirectoryName(targetSolutionPath)!, string.Empty, SearchOption.AllDirectories)
                        .FirstOrDefault(x => x.TrimEnd(Path.PathSeparator).EndsWith(Path.Combine("_templates", folderName)) ||
                                             x.TrimEnd(Path.PathSeparator).EndsWith(Path.Combine("_templates", folderName.Replace("-", "_"))));
    }

    private string? FindTemplateZipInSolution(string targetSolutionPath, string templateName)
    {
        var fileName = templateName.Split(':').Last() + ".zip";
        
        return Directory.GetFiles(Path.GetDirectoryName(targetSolutionPath)!, string.Empty, SearchOption.AllDirectories)
                        .FirstOrDefault(x => x.EndsWith(Path.Combine("_templates", fileName)) ||
                                             x.EndsWith(Path.Combine("_templates", fileName.Replace("-", "_"))));
    }
    
    /// <summary>
    /// For LocalSolution, the path is the slnPath directory (with backslashes converted), then the
    /// extension name, "TemplateContents" and the template folder. For NuGet, it is the cache path,
    /// the lower-cased name, the version, "content", "TemplateContents" and the folder. Any other
    /// source type throws.
    /// </summary>
    private string GetTemplateDirectory(SolutionBuildPipelineContext context, StudioExtensionInfo extension)
    {
        return extension.Type switch
        {
            StudioExtensionSourceType.LocalSolution =>
                Path.Combine(Path.GetDirectoryName(extension.GetPropertyOrException("slnPath").Replace("\\", Path.DirectorySeparatorChar.ToString()))!,
                             extension.Name,
                             "TemplateContents",
                             GetTemplateFolder(context)),
            StudioExtensionSourceType.NuGet =>
                Path.Combine(NuGetExtensions.GetLocalCachePath(),
                             extension.Name.ToLowerInvariant(),
                             extension.GetPropertyOrException("version"),
                             "content",
                             "TemplateContents",
                             GetTemplateFolder(context)),
            _ => throw new NotImplementedException("Unknown extension source type: " + extension.Type)
        };
    }

    private string GetTemplateFolder(SolutionBuildPipelineContext context)
    {
        var templateName = context.TemplateName;
        // Only independent-module configs drop the colon prefix, so "Ext:crud" becomes "crud".
        // Other configs keep the full name as the folder.
        if (context.TemplateConfig is ITemplateConfigIndependentModule &&
            templateName.Contains(':'))
        {
            templateName = templateName.Split(':').Last();
        }

        return templateName;
    }

    private async Task<FileEntryList> GetEntriesFromFolderAsync(SolutionBuildPipelineContext context, string directory)
    {
        var deleteAfter = false;

        // A zip is detected by its extension alone. The flag makes sure the extracted copy is
        // removed once it has been read.
        if (directory.EndsWith(".zip"))
        {
            deleteAfter = true;
            directory = await GetTempDirectoryForZipAsync(context, directory);
        }

        var fileEntries = new List<FileEntry>();
        var directoryInfo = new DirectoryInfo(directory);

        // Subdirectories become entries with null content and the directory flag set, so empty
        // folders survive. The root itself is not included.
        foreach (var sourceDirectory in directoryInfo.GetDirectories("*.*", SearchOption.AllDirectories))
        {
            fileEntries.Add(new FileEntry(NormalizePath(Path.GetRelativePath(directory, sourceDirectory.FullName)), null, true));
        }

        var files = directoryInfo.GetFiles("*.*", SearchOption.AllDirectories);
        // One 4096-byte buffer is reused for every file copy.
        var buffer = new byte[4096];

        foreach (var file in files)
        {
            using (var inputStream = file.OpenRead())
            using (var outputStream = new MemoryStream())
            {
                StreamUtils.Copy(inputStream, outputStream, buffer);
                // Each file is read fully into memory as the entry's content.
                fileEntries.Add(new FileEntry(NormalizePath(Path.GetRelativePath(directory, file.FullName)), outputStream.ToArray(), false));
            }
        }

        if (deleteAfter)
        {
            context.ServiceProvider.GetRequiredService<IFileSystem>().Directory.Delete(directory, true);
        }

        return new FileEntryList(fileEntries);
    }

    private async Task<string> GetTempDirectoryForZipAsync(SolutionBuildPipelineContext context, string zipFile)
    {
        var zipHelper = context.ServiceProvider.GetRequiredService<IZipFileHelper>();
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        // A fresh GUID name keeps each extraction in its own directory, separate from other runs.
        var tempDirectory = Path.Combine(fileSystem.Path.GetTempPath(), Guid.NewGuid().ToString());

        await zipHelper.ExtractAsync(await fileSystem.File.ReadAllBytesAsync(zipFile), tempDirectory);

        return tempDirectory;
    }

    private string NormalizePath(string path)
    {
        // For example, "sub\a.txt" becomes "/sub/a.txt", with forward slashes, a leading slash and
        // no trailing slash.
        return path.Replace("\\", "/").EnsureStartsWith('/').RemovePostFix("/");
    }
}
