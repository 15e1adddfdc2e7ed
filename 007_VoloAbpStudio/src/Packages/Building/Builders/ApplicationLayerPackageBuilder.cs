/*
 * Application-layer package builder that can first build an application-contracts package through
 * ApplicationContractsPackageBuilder and then builds its own package. The returned list puts the
 * contracts packages ahead of its own.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class ApplicationLayerPackageBuilder : PackageBuilderBase
{
    protected ApplicationContractsPackageBuilder ApplicationContractsPackageBuilder { get; }
    
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/ApplicationLayer/Application";
    
    public ApplicationLayerPackageBuilder(ApplicationContractsPackageBuilder applicationContractsPackageBuilder)
    {
        ApplicationContractsPackageBuilder = applicationContractsPackageBuilder;
    }
    
    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        var packages = new List<PackageInfo>();
        
        // Runs first so that ApplicationContractsName is already set in context.Options before the
        // base build runs with the same context.
        await TryCreateApplicationContractsLayer(context, packages);

        packages.AddRange(await base.BuildAsync(context));

        return packages;
    }

    protected virtual async Task TryCreateApplicationContractsLayer(PackageBuilderContext context, List<PackageInfo> packages)
    {
        // Continues only when the AddApplicationContracts option is present and parses as true.
        // bool.Parse throws on any other text, such as yes.
        if (!context.Options.TryGetValue("AddApplicationContracts", out var addApplicationContractsStr) ||
            !bool.Parse(addApplicationContractsStr))
        {
            return;
        }

        var applicationContractsContext = ConvertPackageBuilderContext(context, "lib.application-contracts");

        // Records the derived package name in the caller's options for the rest of this build.
        context.Options["ApplicationContractsName"] = applicationContractsContext.Name;

        packages.AddRange(await ApplicationContractsPackageBuilder.BuildAsync(applicationContractsContext));
    }
}
