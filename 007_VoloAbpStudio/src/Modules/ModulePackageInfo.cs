/*
 * Holds one package entry of a module, its path and optional folder, with a dictionary type keyed
 * by package name.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Modules;

public class ModulePackageInfo
{
    public string Path { get; set; }
    public string? Folder { get; }

    public ModulePackageInfo(string path, string? folder = null)
    {
        Path = Check.NotNullOrWhiteSpace(path, nameof(path));
        Folder = folder;
    }
}

public class ModulePackageInfoDictionary : Dictionary<string, ModulePackageInfo>
{
}
