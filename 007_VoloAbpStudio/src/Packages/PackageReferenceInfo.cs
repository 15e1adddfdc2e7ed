namespace Volo.Abp.Studio.Packages;

/// <summary>A NuGet package to reference, by name and version.</summary>
public class PackageReferenceInfo
{
    public string Name { get; set; } = null!;

    public string Version { get; set; } = null!;
}
