/*
 * Every operation loads the project with LoadAsync, which throws FileNotFound when the file is
 * missing, and works on the parsed XML. Edits write the XML back with SaveAsync, while the Get
 * methods only query it. Paths are compared after ToFullPath resolves them against the project's
 * folder. New items go in through AddToItemGroup and properties through SetPropertyAsync. Several
 * edits return without saving when they find nothing to change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Modifying;

/// <summary>
/// Edits .csproj files as XML. Project references are read as full paths and written relative to
/// the project's folder; a reference that is already there is not added again.
/// </summary>
public class CsprojFileManager : ICsprojFileManager, ITransientDependency
{
    /// <summary>
    /// Must be set before any method runs, because file reads, writes and existence checks go
    /// through it.
    /// </summary>
    public IFileSystem FileSystem { get; set; } = null!;

    public async Task<List<PackageDependency>> GetDependencyListAsync(string csprojPath)
    {
        var document = await LoadAsync(csprojPath);
        var directory = FileSystem.Path.GetDirectoryName(csprojPath)!;

        // Project references become dependencies by full path. In project folder /src/App,
        // "..\Lib\Lib.csproj" gives /src/Lib/Lib.csproj. Blank Include values are skipped.
        var result = document.Descendants("ProjectReference")
            .Select(x => x.Attribute("Include")?.Value)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => new PackageDependency(ToFullPath(directory, x!)))
            .ToList();

        // A package reference takes its Version attribute, else a child Version element. With
        // neither, the version is null.
        result.AddRange(document.Descendants("PackageReference")
            .Where(x => x.Attribute("Include") != null)
            .Select(x => new PackageDependency(
                x.Attribute("Include")!.Value,
                x.Attribute("Version")?.Value ?? x.Element("Version")?.Value!)));

        return result;
    }

    public async Task AddProjectReferenceAsync(string csprojPath, string referenceCsprojPath)
    {
        var document = await LoadAsync(csprojPath);
        var directory = FileSystem.Path.GetDirectoryName(csprojPath)!;
        var referenceFullPath = ToFullPath(directory, referenceCsprojPath);

        // Duplicates are found by comparing full paths, so "..\Lib\Lib.csproj" and
        // "../Lib/Lib.csproj" count as the same reference. The comparison is case-sensitive.
        if (document.Descendants("ProjectReference").Any(x => x.Attribute("Include") != null &&
                                                               ToFullPath(directory, x.Attribute("Include")!.Value) == referenceFullPath))
        {
            return;
        }

        // Written relative to the project's folder, with the platform's separator.
        AddToItemGroup(document, "ProjectReference", new XElement("ProjectReference",
            new XAttribute("Include", Path.GetRelativePath(directory, referenceFullPath))));

        await SaveAsync(csprojPath, document);
    }

    public async Task AddPackageReferenceAsync(string csprojPath, string packageName, string version)
    {
        var document = await LoadAsync(csprojPath);

        // An existing reference only gets its Version attribute set, so adding a package twice
        // changes its version instead of duplicating it.
        var existing = document.Descendants("PackageReference").FirstOrDefault(x => x.Attribute("Include")?.Value == packageName);
        if (existing != null)
        {
            existing.SetAttributeValue("Version", version);
        }
        else
        {
            AddToItemGroup(document, "PackageReference", new XElement("PackageReference",
                new XAttribute("Include", packageName), new XAttribute("Version", version)));
        }

        await SaveAsync(csprojPath, document);
    }

    public async Task RemoveReferenceAsync(string csprojPath, string referenceNameOrPath)
    {
        var document = await LoadAsync(csprojPath);
        var directory = FileSystem.Path.GetDirectoryName(csprojPath)!;
        // The bare name is used to match project references by file name. Both
        // "../MyApp.Domain/MyApp.Domain.csproj" and "MyApp.Domain.abppkg" give "MyApp.Domain".
        var referenceName = FileSystem.Path.GetFileName(referenceNameOrPath).RemovePostFix(".abppkg").RemovePostFix(".csproj");

        // Package references match only on the exact Include text. Project references match either
        // on file name or on full path after EnsureCsprojPath. Backslashes are turned into slashes
        // so any OS can split the file name out.
        var references = document.Descendants("PackageReference")
            .Where(x => x.Attribute("Include")?.Value == referenceNameOrPath)
            .Concat(document.Descendants("ProjectReference").Where(x => x.Attribute("Include") is { } include &&
                (FileSystem.Path.GetFileNameWithoutExtension(include.Value.Replace('\\', '/')) == referenceName ||
                 ToFullPath(directory, include.Value) == ToFullPath(directory, referenceNameOrPath.EnsureCsprojPath()))))
            .ToList();

        // When nothing matched, the file is not rewritten.
        if (!references.Any())
        {
            return;
        }

        foreach (var reference in references)
        {
            reference.Remove();
        }

        await SaveAsync(csprojPath, document);
    }

    public async Task ChangePackageVersionAsync(string csprojPath, string version, string[] packageNames)
    {
        // Unlike the other edits, a missing project is skipped here instead of raising
        // FileNotFound.
        if (!FileSystem.File.Exists(csprojPath))
        {
            return;
        }

        var document = await LoadAsync(csprojPath);
        // Every reference whose Include is in packageNames is updated. Names are compared
        // case-sensitively.
        var references = document.Descendants("PackageReference")
            .Where(x => packageNames.Contains(x.Attribute("Include")?.Value))
            .ToList();

        if (!references.Any())
        {
            return;
        }

        foreach (var reference in references)
        {
            reference.SetAttributeValue("Version", version);
        }

        await SaveAsync(csprojPath, document);
    }

    /// <summary>
    /// A package reference named after the other project (its file name without ".csproj") becomes
    /// a project reference to it. False when the project has no such package reference.
    /// </summary>
    public async Task<bool> ConvertPackageReferenceToProjectReferenceAsync(string csprojPath, string referenceCsprojPath)
    {
        var document = await LoadAsync(csprojPath);
        var packageName = FileSystem.Path.GetFileName(referenceCsprojPath).RemovePostFix(".csproj");

        var packageReference = document.Descendants("PackageReference")
            .FirstOrDefault(x => x.Attribute("Include")?.Value == packageName);
        if (packageReference == null)
        {
            return false;
        }

        var directory = FileSystem.Path.GetDirectoryName(csprojPath)!;
        // The package element is swapped in place, so the project reference stays in the same item
        // group. The version is dropped.
        packageReference.ReplaceWith(new XElement("ProjectReference",
            new XAttribute("Include", Path.GetRelativePath(directory, ToFullPath(directory, referenceCsprojPath)))));

        await SaveAsync(csprojPath, document);
        return true;
    }

    /// <summary>The numeric part of the version, e.g. "9.1.0-rc.2" gives "9.1.0"; no version (the latest was fetched) sets nothing.</summary>
    public async Task AddAssemblyVersionAsync(string csprojPath, string version)
    {
        if (version == null)
        {
            return;
        }

        // Only the text before the first '-' or '+' is kept, so "8.0.1+abc" gives "8.0.1".
        await SetPropertyAsync(csprojPath, "AssemblyVersion", version.Split('-', '+')[0]);
    }

    public async Task AddCopyLocalLockFileAssembliesAsync(string csprojPath)
    {
        await SetPropertyAsync(csprojPath, "CopyLocalLockFileAssemblies", "true");
    }

    public async Task<List<string>> GetTargetFrameworksAsync(string csprojPath)
    {
        var document = await LoadAsync(csprojPath);

        // Elements are matched by local name, so both TargetFramework and TargetFrameworks count.
        // "net8.0; net9.0;" yields net8.0 and net9.0, and Distinct drops values repeated across
        // elements.
        return document.Descendants()
            .Where(x => x.Name.LocalName is "TargetFramework" or "TargetFrameworks")
            .SelectMany(x => x.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct()
            .ToList();
    }

    /// <summary>The version of the first Volo.Abp.* package the project references; null when it has none.</summary>
    public async Task<string?> GetAbpVersionAsync(string csprojPath)
    {
        var document = await LoadAsync(csprojPath);

        // The prefix check ignores case. References without any version text are skipped, so the
        // first versioned one wins.
        return document.Descendants("PackageReference")
            .Where(x => x.Attribute("Include")?.Value.StartsWith("Volo.Abp.", StringComparison.OrdinalIgnoreCase) == true)
            .Select(x => x.Attribute("Version")?.Value ?? x.Element("Version")?.Value)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
    }

    /// <summary>The first ABP version found in the projects under the folder of the module or solution file.</summary>
    public async Task<string?> GetAbpVersionOfSolutionAsync(string moduleOrSolutionPath)
    {
        var directory = FileSystem.Path.GetDirectoryName(moduleOrSolutionPath)!;

        // Searches all subfolders. The first project with an ABP version ends the search, in the
        // order GetFiles returns.
        foreach (var csprojPath in FileSystem.Directory.GetFiles(directory, "*.csproj", SearchOption.AllDirectories))
        {
            var version = await GetAbpVersionAsync(csprojPath);
            if (version != null)
            {
                return version;
            }
        }

        return null;
    }

    private async Task SetPropertyAsync(string csprojPath, string name, string value)
    {
        var document = await LoadAsync(csprojPath);
        // The first element of that name anywhere in the document is updated, not only one in the
        // first PropertyGroup.
        var property = document.Descendants(name).FirstOrDefault();

        if (property != null)
        {
            property.Value = value;
        }
        else
        {
            // Otherwise the property joins the first PropertyGroup. A project without one gets a
            // new group placed first under the root.
            var propertyGroup = document.Root!.Elements("PropertyGroup").FirstOrDefault();
            if (propertyGroup == null)
            {
                propertyGroup = new XElement("PropertyGroup");
                document.Root.AddFirst(propertyGroup);
            }

            propertyGroup.Add(new XElement(name, value));
        }

        await SaveAsync(csprojPath, document);
    }

    /// <summary>Adds to the first item group holding the same kind of item, or to a new item group.</summary>
    private static void AddToItemGroup(XDocument document, string itemName, XElement item)
    {
        // An item group already holding items of the same kind is reused. Otherwise a new group is
        // appended at the end of the project.
        var itemGroup = document.Root!.Elements("ItemGroup").FirstOrDefault(x => x.Elements(itemName).Any());
        if (itemGroup == null)
        {
            itemGroup = new XElement("ItemGroup");
            document.Root.Add(itemGroup);
        }

        itemGroup.Add(item);
    }

    private static string ToFullPath(string directory, string path)
    {
        // Backslashes become the platform separator and GetFullPath collapses ".." segments, so
        // paths written either way compare equal.
        path = path.Replace('\\', Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(directory, path));
    }

    private async Task<XDocument> LoadAsync(string csprojPath)
    {
        if (!FileSystem.File.Exists(csprojPath))
        {
            // The path is passed as the exception's "0" data entry.
            throw new AbpStudioException("AbpStudio:FileNotFound", logLevel: Microsoft.Extensions.Logging.LogLevel.Information)
                .WithData("0", csprojPath);
        }

        // Parsed without preserving whitespace, so SaveAsync writes the XML indented anew.
        return XDocument.Parse(await FileSystem.File.ReadAllTextAsync(csprojPath));
    }

    private async Task SaveAsync(string csprojPath, XDocument document)
    {
        // XDocument.ToString() leaves out any XML declaration.
        await FileSystem.File.WriteAllTextAsync(csprojPath, document.ToString());
    }
}
