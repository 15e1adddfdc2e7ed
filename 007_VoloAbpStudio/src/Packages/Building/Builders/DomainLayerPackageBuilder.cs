/*
 * Domain-layer package builder that can first build a domain-shared package via
 * DomainSharedPackageBuilder and then builds its own. The shared packages are listed first.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class DomainLayerPackageBuilder : PackageBuilderBase
{
    protected DomainSharedPackageBuilder DomainSharedPackageBuilder { get; }
    
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/DomainLayer/Domain";
    
    public DomainLayerPackageBuilder(DomainSharedPackageBuilder domainSharedPackageBuilder)
    {
        DomainSharedPackageBuilder = domainSharedPackageBuilder;
    }
    
    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        var packages = new List<PackageInfo>();
        
        // Runs before the base build so that DomainSharedName is already set in the shared
        // options.
        await TryCreateDomainSharedLayer(context, packages);

        packages.AddRange(await base.BuildAsync(context));

        return packages;
    }

    protected virtual async Task TryCreateDomainSharedLayer(PackageBuilderContext context, List<PackageInfo> packages)
    {
        // Continues only when AddDomainShared is present and parses as true. bool.Parse throws on
        // any other text.
        if (!context.Options.TryGetValue("AddDomainShared", out var addDomainSharedStr) ||
            !bool.Parse(addDomainSharedStr))
        {
            return;
        }

        var domainSharedContext = ConvertPackageBuilderContext(context, "lib.domain-shared");

        // Publishes the derived package name to the caller's options.
        context.Options["DomainSharedName"] = domainSharedContext.Name;

        packages.AddRange(await DomainSharedPackageBuilder.BuildAsync(domainSharedContext));
    }
}
