/*
 * Adds the project reference and module dependency. Host-project targets additionally receive
 * every connection string from the referenced package's appsettings file.
 */
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Referencing.Referencers;

public class MongoDBPackageReferencer : DatabasePackageReferencerBase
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
