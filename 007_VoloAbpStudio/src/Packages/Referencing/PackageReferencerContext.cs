/*
 * Bundles the target package, the package to be referenced and free-form string options for a
 * referencer's BuildAsync.
 */
using System.Collections.Generic;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Referencing;

public class PackageReferencerContext
{
    public PackageInfo TargetPackage { get; }
    public PackageInfo ReferencePackage { get; }
    public Dictionary<string, string> Options { get; }

    public PackageReferencerContext(PackageInfo targetPackage, PackageInfo referencePackage, Dictionary<string, string> options)
    {
        // Both packages must be non-null; options is stored as given.
        Check.NotNull(referencePackage, nameof(referencePackage));
        Check.NotNull(targetPackage, nameof(targetPackage));
        TargetPackage = targetPackage;
        ReferencePackage = referencePackage;
        Options = options;
    }
}
