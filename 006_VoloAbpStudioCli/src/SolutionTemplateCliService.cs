/*
 * Base for template services that turn command-line arguments or a JSON object into a solution
 * builder configuration, with a shared output folder check for subclasses to use before
 * generating.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Cli.Args;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Solutions;
using Volo.Abp.Studio.SolutionTemplates;

namespace Volo.Abp.Studio.Cli;

public abstract class SolutionTemplateCliService : ITransientDependency
{
    public abstract Task<SolutionBuilderTemplateConfig> BuildTemplateConfigFromCommandsAsync(CommandLineArgs commandLineArgs);

    public abstract Task<SolutionBuilderTemplateConfig> BuildTemplateConfigFromJsonAsync(CommandLineArgs commandLineArgs, JObject jsonArgs);

    public IFileSystem FileSystem { get; set; } = default!;

    public SolutionCreationHistoryManager SolutionCreationHistoryManager { get; set; } = default!;

    public ILogger<SolutionTemplateCliService> Logger { get; set; } = default!;

    /// <summary>
    /// Creates the folder when it is missing. An existing folder passes only if it holds no files
    /// at any depth, or exactly one file ending in .abpsln; otherwise it throws an exception
    /// carrying the Information log level.
    /// </summary>
    protected void CheckIfOutputFolderEmpty(string outputFolder)
    {
        if (!FileSystem.Directory.Exists(outputFolder))
        {
            FileSystem.Directory.CreateDirectory(outputFolder);
        }
        else
        {
            // Empty subfolders still count as empty, since only files are listed.
            var existingFiles = FileSystem.Directory.GetFiles(outputFolder, "*", SearchOption.AllDirectories).ToList();
            if (existingFiles.Count > 0)
            {
                if (!IsSingleFileAbpSln(existingFiles))
                {
                    throw new AbpStudioException(message: $"The output folder '{outputFolder}' is not empty. Please give an empty folder.", logLevel: LogLevel.Information);
                }
            }
        }
    }

    private bool IsSingleFileAbpSln(List<string> existingFiles)
    {
        // A folder holding only a .abpsln file, however deep, is accepted, but that file plus any
        // other file is rejected.
        return existingFiles.Count == 1 && existingFiles.First().EndsWith(".abpsln");
    }
}
