using System.Collections.Generic;
using Volo.Abp.Studio.Analyzing;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Packages;
using Volo.Abp.Studio.Packages.Proxy;

namespace Volo.Abp.Studio.Package;

/// <summary>
/// A package read from its .abppkg file. The name is the file name without ".abppkg"; the role
/// (package type, e.g. "lib.domain" or "host.mvc") may be null.
/// </summary>
public class PackageInfo
{
    public string Path { get; }

    public string Name { get; }

    public string? Role { get; }

    public List<PackageNpmDependencyInfo> NpmDependencies { get; set; } = new();

    public List<PackageCsharpProxyRecord> CsharpProxies { get; } = new();

    public List<PackageJavascriptProxyRecord> JavascriptProxies { get; } = new();

    public AnalyzingOptions? AnalyzingOptions { get; set; }

    public PackageInfo(string path, string? role)
    {
        Path = Check.NotNullOrWhiteSpace(path, nameof(path));
        Name = PackageHelper.GetNameFromPath(path);
        Role = role;
    }
}

/// <summary>
/// A package with the analysis written next to it (.abppkg.analyze.json); null when there is none.
/// </summary>
public class PackageInfoWithAnalyze : PackageInfo
{
    public PackageModel? Analyze { get; }

    public PackageInfoWithAnalyze(string path, string? role, PackageModel? analyze)
        : base(path, role)
    {
        Analyze = analyze;
    }

    public PackageInfo ToPackageInfo()
    {
        return new PackageInfo(Path, Role) { NpmDependencies = NpmDependencies };
    }
}

/// <summary>An npm package the package needs in its host's package.json; the version may be null.</summary>
public class PackageNpmDependencyInfo
{
    public string Name { get; }

    public string? Version { get; }

    public PackageNpmDependencyInfo(string name, string? version)
    {
        Name = name;
        Version = version;
    }
}
