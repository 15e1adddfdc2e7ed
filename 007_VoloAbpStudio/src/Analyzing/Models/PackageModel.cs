using System;
using System.Collections.Generic;

namespace Volo.Abp.Studio.Analyzing.Models;

/// <summary>
/// The analysis of a package (its .abppkg.analyze.json): a hash of what was analysed and the
/// content items found in it.
/// </summary>
public class PackageModel
{
    public string Name { get; }

    public string? Hash { get; }

    public PackageContentList Contents { get; set; } = new();

    public PackageModel(string name, string? hash)
    {
        Name = name;
        Hash = hash;
    }
}

public class PackageContentList : List<PackageContentAnalyzeModel>
{
}

/// <summary>
/// One item of an analysis; the "contentType" value in the file names the derived model (see
/// PackageContentItemNameAttribute).
/// </summary>
public abstract class PackageContentAnalyzeModel
{
    public string ContentType { get; set; } = null!;

    public string? Namespace { get; set; }

    public string? Name { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class PackageContentItemNameAttribute : Attribute
{
    public string Name { get; }

    public PackageContentItemNameAttribute(string name)
    {
        Name = name;
    }
}
