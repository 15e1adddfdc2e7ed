/*
 * Contract for overriding an MVC page from a reference module package, chosen by module version
 * and namespaced name, in a target project; each parameter carries NotNull.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Packages.Overriding;

public interface IMvcPageOverrider
{
    Task OverrideAsync(
        [NotNull] string targetProjectPath,
        [NotNull] string referenceModuleName,
        [NotNull] string referenceModuleVersion,
        [NotNull] string referencePackageName,
        [NotNull] string componentNameWithNamespace,
        [NotNull] MvcPageOverrideOptions options);
}
