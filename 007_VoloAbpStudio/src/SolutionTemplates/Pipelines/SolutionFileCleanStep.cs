/*
 * Removes projects from each .sln entry in the file list when no matching .csproj remains in the
 * list. It finds the project names by scanning for lines that contain any of the listed keys. Each
 * removal goes through IDotnetSlnFileModifierService and replaces the .sln content. The names are
 * all read from the original content before any removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Solution;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class SolutionFileCleanStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        var slnFiles = context.Files.Where(f => f.Name.EndsWith(".sln"));
        var dotnetSlnFileModifierService = context.ServiceProvider.GetRequiredService<IDotnetSlnFileModifierService>();
        
        foreach (var slnFile in slnFiles)
        {
            var projects = GetProjects(slnFile.Content);

            foreach (var projectName in projects)
            {
                // A project counts as present only if some file name ends with "/Name.csproj", so
                // a .csproj at the list root without a leading slash would not match.
                if (!context.Files.Any(f => f.Name.EndsWith("/" + projectName + ".csproj")))
                {
                    // Each removal is applied to the content that the previous removal produced,
                    // so several missing projects accumulate in one file.
                    slnFile.SetContent(
                        await dotnetSlnFileModifierService.RemoveProjectFromContentAsync(slnFile.Content, projectName)
                    );
                }
            }
        }
    }

    private readonly IReadOnlyList<string> DotnetProjectKeys = new List<string>
    {
        "9A19103F-16F7-4668-BE54-9A1E7A4F7556",
        "3AC096D0-A1C2-E12C-1390-A8335801FDAB",
        "EFBA0AD7-5A72-4C68-AF49-83D382785DCF",
        "6BC8ED88-2882-458C-8E55-DFD12B67127B",
        "FAE04EC0-301F-11D3-BF4B-00C04F79EFBC",
        "FAE04EC0-301F-11D3-BF4B-00C04F79EFBD",
    };

    /// <summary>
    /// A line such as Project("{key}") = "Acme.Web", "src\Acme.Web\Acme.Web.csproj", ... split on
    /// double quotes gives parts[3] = "Acme.Web". Matching lines with fewer than four parts are
    /// skipped.
    /// </summary>
    private List<string> GetProjects(string slnFileContent)
    {
        var projects = new List<string>();

        foreach (var line in slnFileContent.NormalizeLineEndings().SplitToLines()
                     .Where(l => DotnetProjectKeys.Any(l.Contains)))
        {
            var parts = line.Split('\"');

            if (parts.Length >= 4)
            {
                projects.Add(parts[3]);
            }
        }

        return projects;
    }
}
