/*
 * Describes one dependency of a package: either a named package at a version, or a project
 * reference given by a file path, with Type telling the two apart.
 */
using System;
using System.IO;
using System.Security;

namespace Volo.Abp.Studio.Package;

public class PackageDependency
{
    public ReferenceType Type { get; }
    public string Name { get; }
    public string Version { get; }
    public string Path { get; }

    public PackageDependency(string name, string version)
    {
        Type = ReferenceType.Package;
        Name = name;
        Version = version;
    }

    public PackageDependency(string path)
    {
        Type = ReferenceType.Project;
        Path = path;
        // The name is the file name without its .csproj ending, so "src/Foo.Bar.csproj" gives
        // "Foo.Bar". Version stays null for project references.
        Name = System.IO.Path.GetFileName(path).RemovePostFix(".csproj");
    }
}
