/*
 * Adds the project reference and module dependency; when the target is a host project it also
 * copies the referenced package's appsettings connection strings into the target's appsettings.
 */
using System.Threading.Tasks;
using Volo.Abp.Cli.Bundling;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Referencing.Referencers;

public class EntityFrameworkCorePackageReferencer : DatabasePackageReferencerBase
{
    public override async Task BuildAsync(PackageReferencerContext context)
    {
        await AddReferenceToProjectFile(context.TargetPackage.Path, context.ReferencePackage.Path);
        await AddDependencyToAbpModuleFile(context.TargetPackage.Path, context.ReferencePackage.Path);
        if (PackageTypes.IsHostProject(context.TargetPackage.Role))
        {
            await CopyConnectionString(context.TargetPackage, context.ReferencePackage);
        }
    }

}
