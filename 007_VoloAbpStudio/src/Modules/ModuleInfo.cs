using System.Collections.Generic;
using Volo.Abp.Studio.Analyzing;

namespace Volo.Abp.Studio.Modules;

/// <summary>
/// A module read from its .abpmdl file: the folder tree, the packages, the imported modules and
/// the template it was made from. The name is the file name without ".abpmdl".
/// </summary>
public class ModuleInfo
{
    public string Path { get; }

    public string Name { get; }

    public ModuleFolderInfo Folders { get; } = new();

    public ModulePackageInfoDictionary Packages { get; } = new();

    public List<ModuleImportInfo> Imports { get; } = new();

    public string? Template { get; set; }

    public string? LocalAbpPath { get; set; }

    public AnalyzingOptions? AnalyzingOptions { get; set; }

    public ModuleInfo(string path)
    {
        Path = Check.NotNullOrWhiteSpace(path, nameof(path));
        Name = ModuleHelper.GetNameFromPath(path);
    }
}

public class ModuleFolderInfo
{
    public ModuleFolderDictionary Items { get; } = new();
}

/// <summary>
/// A module imported by name (a remote module with a version) or by path (a local module).
/// </summary>
public class ModuleImportInfo
{
    public string? Path { get; }

    public string ModuleName { get; }

    public string? Version { get; }

    public bool IsInstalled { get; }

    public ModuleImportInfo(string? path, string moduleName, string? version, bool isInstalled)
    {
        Path = path;
        ModuleName = moduleName;
        Version = version;
        IsInstalled = isInstalled;
    }
}
