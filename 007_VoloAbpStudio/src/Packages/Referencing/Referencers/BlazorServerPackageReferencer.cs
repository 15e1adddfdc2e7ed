/*
 * Adds the project reference and module dependency; only when the target is a host project does it
 * then queue abp install-libs in the target package's directory.
 */
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Referencing.Referencers;

public class BlazorServerPackageReferencer : PackageReferencerBase
{
    public override async Task BuildAsync(PackageReferencerContext context)
    {
        await AddReferenceToProjectFile(context.TargetPackage.Path, context.ReferencePackage.Path);
        await AddDependencyToAbpModuleFile(context.TargetPackage.Path, context.ReferencePackage.Path);
        if (PackageTypes.IsHostProject(context.TargetPackage.Role))
        {
            await RunInstallLibsAsync(FileSystem.Path.GetDirectoryName(context.TargetPackage.Path));
        }
    }
}
