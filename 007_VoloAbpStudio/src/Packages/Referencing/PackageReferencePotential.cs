namespace Volo.Abp.Studio.Packages.Referencing;

/// <summary>A package that another package could reference, with how it could.</summary>
public class PackageReferencePotential
{
    public string Path { get; set; } = null!;

    public string Name { get; set; } = null!;

    public PackageReferenceCompatibility Compatibility { get; set; }
}

public enum PackageReferenceCompatibility
{
    None,
    Compatible,
    DDDCompatible,
    TestProjectReferenceCompatible,
    AlreadyReferenced,
    IndirectlyReferenced,
    CircularDependency
}
