/*
 * Configures the studio's template and package registrations. It adds one solution template,
 * "empty", whose only module template is "empty:empty". It maps each package template name to a
 * builder type with a localized title. It also maps five package roles to their own referencer
 * types. Each Configure call fills an options object, and these entries are in place once the
 * module's services are configured.
 */
using System;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.Studio.Localization;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages.Building;
using Volo.Abp.Studio.Packages.Building.Builders;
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
        /// <summary>
        /// Set once, when the type is first used, and unchanged for the rest of the process. Every
        /// new process gets a new id.
        /// </summary>
        public static Guid InstanceId { get; } = Guid.NewGuid();
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpStudioSolutionTemplateOptions>(options =>
        {
            // The definition's name and the key it is stored under below are both "empty", so a
            // lookup by key and a lookup by name agree.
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

            // Stored by indexer, so a second registration under "empty" replaces the first rather
            // than adding a duplicate.
            options.Templates["empty"] = emptySolution;
        });

        // Keyed by the template name that new-package takes (-t): the role of the package it makes,
        // or "csharp.<dotnet template>" for the SDK's own templates.
        Configure<PackageBuilderOptions>(options =>
        {
            // Local helper that turns the title into a localizable string from AbpStudioResource
            // and stores it with the builder type under the name. A repeated name overwrites the
            // earlier entry.
            void Add(string name, Type builderType, string title) =>
                options.Builders[name] = new PackageBuilderConfiguration(builderType, LocalizableString.Create<AbpStudioResource>(title));

            Add(PackageRoleTypes.CsharpLibrary, typeof(AbpClassLibraryPackageBuilder), "ABP Class Library");
            // This key is a literal rather than a PackageRoleTypes constant, as are the three
            // csharp.* keys at the end.
            Add("host.console", typeof(AbpConsolePackageBuilder), "ABP Console Application");
            Add(PackageRoleTypes.LibDomainShared, typeof(DomainSharedPackageBuilder), "Domain Shared Layer");
            Add(PackageRoleTypes.LibDomain, typeof(DomainLayerPackageBuilder), "Domain Layer");
            Add(PackageRoleTypes.LibApplicationContracts, typeof(ApplicationContractsPackageBuilder), "Application Contracts Layer");
            Add(PackageRoleTypes.LibApplication, typeof(ApplicationLayerPackageBuilder), "Application Layer");
            Add(PackageRoleTypes.LibEf, typeof(EntityFrameworkCorePackageBuilder), "Entity Framework Core");
            Add(PackageRoleTypes.LibMongodb, typeof(MongoDbPackageBuilder), "MongoDB");
            Add(PackageRoleTypes.LibHttpApi, typeof(HttpApiLayerPackageBuilder), "HTTP API Layer");
            Add(PackageRoleTypes.LibHttpApiClient, typeof(HttpApiClientPackageBuilder), "HTTP API Client");
            Add(PackageRoleTypes.LibMvc, typeof(MvcPackageBuilder), "MVC UI");
            Add(PackageRoleTypes.LibBlazor, typeof(BlazorPackageBuilder), "Blazor UI");
            Add(PackageRoleTypes.LibBlazorServer, typeof(BlazorServerPackageBuilder), "Blazor Server UI");
            Add(PackageRoleTypes.LibBlazorWasm, typeof(BlazorWebAssemblyPackageBuilder), "Blazor WebAssembly UI");
            Add(PackageRoleTypes.HostHttpApi, typeof(HttpApiHostPackageBuilder), "HTTP API Host");
            Add(PackageRoleTypes.HostMvc, typeof(HostMvcPackageBuilder), "MVC Host");
            Add(PackageRoleTypes.HostBlazorServer, typeof(HostBlazorServerPackageBuilder), "Blazor Server Host");
            Add(PackageRoleTypes.HostBlazorWasm, typeof(HostBlazorWebAssemblyPackageBuilder), "Blazor WebAssembly Host");
            // These three entries share CsharpTemplatePackageBuilder and differ only in their key
            // and title.
            Add("csharp.console", typeof(CsharpTemplatePackageBuilder), "C# Console Application");
            Add("csharp.class-library", typeof(CsharpTemplatePackageBuilder), "C# Class Library");
            Add("csharp.test", typeof(CsharpTemplatePackageBuilder), "C# Test Project");
        });

        // Keyed by the role of the referenced package; other roles use DefaultReferencer.
        Configure<PackageReferencerOptions>(options =>
        {
            // Five roles get a dedicated referencer: EF Core, MongoDB, MVC, Blazor Server and
            // Blazor WebAssembly. LibBlazor and the host roles have no entry here.
            options.Referencers[PackageRoleTypes.LibEf] = typeof(EntityFrameworkCorePackageReferencer);
            options.Referencers[PackageRoleTypes.LibMongodb] = typeof(MongoDBPackageReferencer);
            options.Referencers[PackageRoleTypes.LibMvc] = typeof(MvcPackageReferencer);
            options.Referencers[PackageRoleTypes.LibBlazorServer] = typeof(BlazorServerPackageReferencer);
            options.Referencers[PackageRoleTypes.LibBlazorWasm] = typeof(BlazorWebAssemblyPackageReferencer);
        });
    }
}
