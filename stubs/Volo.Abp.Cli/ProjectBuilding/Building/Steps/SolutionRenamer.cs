// Stands in for the command-line host's renaming step (namespace
// Volo.Abp.Cli.ProjectBuilding.Building.Steps): replaces the placeholder names of a template, e.g.
// "MyCompanyName.MyProjectName", in the names and contents of its files.
using Volo.Abp.Cli.ProjectBuilding.Files;

namespace Volo.Abp.Cli.ProjectBuilding.Building.Steps;

public static class RenameHelper
{
    /// <summary>Replaces every occurrence (case-sensitive) in each entry's name and text content.</summary>
    public static void RenameAll(List<FileEntry> entries, string placeholder, string name)
    {
        foreach (var entry in entries)
        {
            if (entry.Name.Contains(placeholder))
            {
                entry.SetName(entry.Name.Replace(placeholder, name));
            }

            if (!entry.IsDirectory && entry.Content.Contains(placeholder))
            {
                entry.SetContent(entry.Content.Replace(placeholder, name));
            }
        }
    }
}

public class SolutionRenamer
{
    private readonly List<FileEntry> _entries;
    private readonly string? _companyNamePlaceholder;
    private readonly string _projectNamePlaceholder;
    private readonly string? _companyName;
    private readonly string _projectName;

    public SolutionRenamer(List<FileEntry> entries, string? companyNamePlaceholder, string projectNamePlaceholder,
        string? companyName, string projectName)
    {
        _entries = entries;
        _companyNamePlaceholder = companyNamePlaceholder;
        _projectNamePlaceholder = projectNamePlaceholder;
        _companyName = companyName;
        _projectName = projectName;
    }

    /// <summary>
    /// The joined "Company.Project" placeholder goes first, then the company and the project
    /// placeholders alone; each in its given, camelCase and lower case forms. Without a company
    /// name the joined and the company placeholders both become the project name.
    /// </summary>
    public void Run()
    {
        var fullName = _companyName == null ? _projectName : _companyName + "." + _projectName;
        if (_companyNamePlaceholder != null)
        {
            RenameAllForms(_companyNamePlaceholder + "." + _projectNamePlaceholder, fullName);
            RenameAllForms(_companyNamePlaceholder, _companyName ?? _projectName);
        }
        else
        {
            RenameAllForms(_projectNamePlaceholder, fullName);
        }

        RenameAllForms(_projectNamePlaceholder, _projectName);
    }

    private void RenameAllForms(string placeholder, string name)
    {
        RenameHelper.RenameAll(_entries, placeholder, name);
        RenameHelper.RenameAll(_entries, ToCamelCase(placeholder), ToCamelCase(name));
        RenameHelper.RenameAll(_entries, placeholder.ToLowerInvariant(), name.ToLowerInvariant());
    }

    private static string ToCamelCase(string value)
    {
        return value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];
    }
}
