/*
 * Performs only the two common steps: the .csproj project reference, then the dependency in the
 * target's module class file.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Packages.Referencing.Referencers;

public class DefaultReferencer : PackageReferencerBase
{
    public override async Task BuildAsync(PackageReferencerContext context)
    {
        await AddReferenceToProjectFile(context.TargetPackage.Path, context.ReferencePackage.Path);
        await AddDependencyToAbpModuleFile(context.TargetPackage.Path, context.ReferencePackage.Path);
    }
}
