using System;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.Studio.Localization;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages.Referencing;
using Volo.Abp.Studio.Packages.Referencing.Referencers;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Empty;
using Volo.Abp.Studio.SolutionTemplates.Empty.Module;

namespace Volo.Abp.Studio;

/// <summary>
/// The module of the studio's core services: its classes are registered by convention, and it
/// registers the solution and module templates and the package referencers.
/// </summary>
public class AbpStudioDomainModule : AbpModule
{
    /// <summary>Identifies this running instance (e.g. on the applications it starts).</summary>
    public static class ApplicationInfo
    {
        public static Guid InstanceId { get; } = Guid.NewGuid();
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpStudioSolutionTemplateOptions>(options =>
        {
            var emptySolution = new SolutionTemplateDefinition(
                "empty",
                LocalizableString.Create<AbpStudioResource>("Empty Solution"),
                LocalizableString.Create<AbpStudioResource>("A solution without any module."),
                typeof(EmptyTemplateSolutionBuilder));

            // Module templates of a solution template are keyed by the full "template:module" name.
            emptySolution.Modules["empty:empty"] = new ModuleTemplateDefinition(
                "empty:empty",
                LocalizableString.Create<AbpStudioResource>("Empty Module"),
                LocalizableString.Create<AbpStudioResource>("A module without any package."),
                typeof(EmptyModuleTemplateSolutionBuilder));

            options.Templates["empty"] = emptySolution;
        });

        // Keyed by the role of the referenced package; other roles use DefaultReferencer.
        Configure<PackageReferencerOptions>(options =>
        {
            options.Referencers[PackageRoleTypes.LibEf] = typeof(EntityFrameworkCorePackageReferencer);
            options.Referencers[PackageRoleTypes.LibMongodb] = typeof(MongoDBPackageReferencer);
            options.Referencers[PackageRoleTypes.LibMvc] = typeof(MvcPackageReferencer);
            options.Referencers[PackageRoleTypes.LibBlazorServer] = typeof(BlazorServerPackageReferencer);
            options.Referencers[PackageRoleTypes.LibBlazorWasm] = typeof(BlazorWebAssemblyPackageReferencer);
        });
    }
}
