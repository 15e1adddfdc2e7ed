/*
 * References the package like the default referencer. For host-project targets it also hands
 * AsyncTaskService a task that bundles the target package's directory in webassembly mode.
 */
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Packages.Referencing.Referencers;

public class BlazorWebAssemblyPackageReferencer : DatabasePackageReferencerBase
{
    public override async Task BuildAsync(PackageReferencerContext context)
    {
        await AddReferenceToProjectFile(context.TargetPackage.Path, context.ReferencePackage.Path);
        await AddDependencyToAbpModuleFile(context.TargetPackage.Path, context.ReferencePackage.Path);
        if (PackageTypes.IsHostProject(context.TargetPackage.Role))
        {
            // The bundling call runs inside the queued task, so BuildAsync awaits only the
            // queueing. The task captures context to read the target path.
            await AsyncTaskService.AddTaskAsync(new AsyncTask
            {
                Definition = "Bundling client side libraries",
                Task = async () =>
                {
                    await BundlingService.BundleAsync(FileSystem.Path.GetDirectoryName(context.TargetPackage.Path),
                        true, "webassembly");
                }
            }, "The solution is being prepared before first run in the background tasks");
        }
    }
}
