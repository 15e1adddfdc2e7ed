/*
 * Contract for adding a list of model builder extension method names to a target package's EF Core
 * DbContext, with an optional flag, false by default, to skip post-installing operations.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Modules.Installing.Modifying;

public interface IEfCoreDbContextModifier
{
    Task AddModelBuilderExtensionMethodsAsync(
        PackageInfo targetPackage,
        List<string> methods,
        bool skipPostInstallingOperations = false);
}
