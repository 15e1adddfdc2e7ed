/*
 * Checks whether a module's source is obtainable by asking the NuGet package manager whether a
 * package named after the module with a ".SourceCode" suffix exists at the given version.
 */
using System.Threading.Tasks;
using JetBrains.Annotations;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Nuget;

namespace Volo.Abp.Studio.Modules.Installing;

public class SourceCodeAccessChecker : ISourceCodeAccessChecker, ITransientDependency
{
    private readonly NugetPackageManager _nugetPackageManager;

    public SourceCodeAccessChecker(NugetPackageManager nugetPackageManager)
    {
        _nugetPackageManager = nugetPackageManager;
    }

    public async Task<bool> CheckAsync([NotNull] string moduleName, [NotNull] string version)
    {
        Check.NotNull(moduleName, nameof(moduleName));
        Check.NotNull(version, nameof(version));
        
        // For example, "Acme.Blog" becomes "Acme.Blog.SourceCode".
        var sourceCodePackageName = moduleName + ".SourceCode";

        return await _nugetPackageManager.IsPackageExistAsync(sourceCodePackageName, version);
    }
}
