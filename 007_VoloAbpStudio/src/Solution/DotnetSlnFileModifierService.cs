/*
 * Edits .NET solution files in two ways. It adds a project by running the `dotnet sln add` command
 * in the solution's folder. It removes a project from solution text held in memory: it reads the
 * project's key from the line that quotes the project name, then drops every line that contains
 * that key. QuoteArgument wraps each path and folder name before it goes into the command text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Solution;

public class DotnetSlnFileModifierService : IDotnetSlnFileModifierService, ITransientDependency
{
    public IFileSystem FileSystem { get; }

    public ICmdHelper CmdHelper { get; }

    public DotnetSlnFileModifierService(
        IFileSystem fileSystem,
        ICmdHelper cmdHelper)
    {
        FileSystem = fileSystem;
        CmdHelper = cmdHelper;
    }

    public async Task AddProjectAsync(string slnFilePath, string projectPath, string slnTargetFolder)
    {
        // An empty or whitespace folder name leaves out the --solution-folder option. Any other
        // name is quoted, e.g. My Folder becomes "My Folder".
        var targetFolderOption = slnTargetFolder.IsNullOrWhiteSpace()
            ? ""
            : " --solution-folder " + QuoteArgument(slnTargetFolder);

        // The working directory is the solution file's folder, so `dotnet sln add` looks for the
        // solution file there instead of receiving its path as an argument.
        CmdHelper.RunCmd(
            "dotnet sln add" + targetFolderOption + " " + QuoteArgument(projectPath),
            FileSystem.Path.GetDirectoryName(slnFilePath));
    }

    public async Task<string> RemoveProjectFromContentAsync(string fileContent, string projectName)
    {
        // Line endings are normalized before splitting, so each entry in the list is exactly one
        // line whatever ending style the input used.
        fileContent = fileContent.NormalizeLineEndings();
        var fileContentLines = fileContent.SplitToLines().ToList();

        // Null means no line quotes the project name, so the content is returned normalized but
        // otherwise unchanged.
        var projectKey = FindProjectKey(fileContentLines, projectName);

        if (projectKey == null)
        {
            return fileContent; //Project not found in file content
        }
        
        // The first line that holds the key is taken as the project's header line. The line after
        // it is tagged with the key so that the filter below drops it too.
        var projectGuidKeyStartRow = fileContentLines.First(l => l.Contains(projectKey));
        var index = fileContentLines.IndexOf(projectGuidKeyStartRow);

        // Append project key to the next line
        fileContentLines[index + 1] += projectKey;

        // Remove project junk
        return fileContentLines.Where(l => !l.Contains(projectKey)).JoinAsString(Environment.NewLine);
    }

    /// <summary>
    /// Scans for the first line that contains the project name inside double quotes and returns the
    /// text between the last '{' and the last '}' on that line. Example: `"{A}") = "Foo",
    /// "Foo.csproj", "{B}"` with projectName Foo gives B. Any exception, such as Substring failing
    /// on a line without braces, turns into null.
    /// </summary>
    private string FindProjectKey(List<string> fileContentLines, string projectName)
    {
        try
        {
            foreach (var line in fileContentLines)
            {
                if (line.Contains('"' + projectName + '"'))
                {
                    var leftCurlyBracket = line.LastIndexOf("{", StringComparison.OrdinalIgnoreCase);
                    var rightCurlyBracket = line.LastIndexOf("}", StringComparison.OrdinalIgnoreCase);

                    return line.Substring(leftCurlyBracket + 1, rightCurlyBracket - leftCurlyBracket - 1);
                }
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Escapes each embedded double quote with a backslash and wraps the whole value in double
    /// quotes. Null is treated as an empty string and becomes "".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
    }
}
