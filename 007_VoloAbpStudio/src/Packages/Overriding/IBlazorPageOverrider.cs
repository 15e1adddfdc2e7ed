/*
 * Contract for overriding a Blazor component from a reference module package, chosen by module
 * version and namespaced component name, in a target project; every parameter carries the NotNull
 * attribute.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Packages.Overriding;

public interface IBlazorPageOverrider
{
    Task OverrideAsync(
        [NotNull] string targetProjectPath,
        [NotNull] string referenceModuleName,
        [NotNull] string referenceModuleVersion,
        [NotNull] string referencePackageName,
        [NotNull] string componentNameWithNamespace,
        [NotNull] BlazorPageOverrideOptions options);
}
