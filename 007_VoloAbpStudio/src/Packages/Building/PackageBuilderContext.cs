/*
 * Holds the inputs and working state of one package build: the target module, template type, name
 * and locations, plus the file entries and Scriban context that PackageBuilderBase fills, renders
 * and saves. The constructor derives the real solution name from the package name. It also wires
 * the shared script object into the template context, so values added to MainScribanScriptObject
 * later are visible to every render.
 */
using System.Collections.Generic;
using System.Globalization;
using Scriban;
using Scriban.Runtime;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Studio.Modules;

namespace Volo.Abp.Studio.Packages.Building;

public class PackageBuilderContext
{
    public ModuleInfo Module { get; }
    public string Name { get; }
    public string TemplateName { get; }
    public string Directory { get; }
    public string Folder { get; }
    public Dictionary<string, string> Options { get; }
    public string LocalAbpPath { get; set; }

    public SolutionName SolutionName { get; }
    public SolutionName PlaceholderSolutionName { get; set; }

    public List<FileEntry> Files { get; set; } = new();

    public TemplateContext ScribanTemplateContext { get; } = new();
    public ScriptObject MainScribanScriptObject { get; } = new();

    /// <summary>
    /// Entries whose names end with these are neither rendered nor renamed by Scriban; callers can
    /// add more before building.
    /// </summary>
    public HashSet<string> ExcludedFromRenderingFilePostfixes { get; } = new()
    {
        ".png", ".ttf", ".svg", ".docx"
    };

    public PackageBuilderContext(
        ModuleInfo module,
        string templateName,
        string name,
        string directory,
        string folder = null,
        Dictionary<string, string> options = null,
        SolutionName placeholderSolutionName = null)
    {
        // Module, template name, name and directory are required; Check.NotNull throws on null.
        Module = Check.NotNull(module, nameof(module));
        TemplateName = Check.NotNull(templateName, nameof(templateName));
        Name = Check.NotNull(name, nameof(name));
        Directory = Check.NotNull(directory, nameof(directory));
        Folder = folder;
        Options = options ?? new Dictionary<string, string>();
        // E.g. Name Acme.Shop.Domain with template lib.domain is parsed from Acme.Shop.
        SolutionName = SolutionName.Parse(PackageBuilderBase.GetProjectName(Name, TemplateName));
        // Placeholder that RenameSolutionAsync replaces with SolutionName.
        PlaceholderSolutionName = placeholderSolutionName ?? SolutionName.Parse("MyCompanyName.MyProjectName");

        ScribanTemplateContext.PushGlobal(MainScribanScriptObject);
        // Invariant culture keeps rendered numbers and dates independent of the machine's locale.
        ScribanTemplateContext.PushCulture(CultureInfo.InvariantCulture);
    }
}
