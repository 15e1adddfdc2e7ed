/*
 * Builds an ABP class library from the AbpClassLibrary template. It sets its own Scriban config
 * with fixed framework and package versions, then runs the shared base pipeline.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class AbpClassLibraryPackageBuilder : PackageBuilderBase
{
    protected override string TemplatePath { get; set; } = $"{BaseTemplatePath}/AbpClassLibrary";

    public override async Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        // Setting config first makes the base skip its module-derived defaults. LibraryName drops
        // the dots, e.g. Acme.Shop.Utils becomes AcmeShopUtils.
        context.MainScribanScriptObject["config"] = new
        {
            LocalAbpPath = context.LocalAbpPath,
            Name = context.Name,
            LibraryName = context.Name.Replace(".", ""),
            TargetFramework = "net9.0",
            AspNetCoreVersion = "9.0.*",
            AbpVersion = "9.3.6",
            Options = context.Options.GetDictionaryAsAnonObject(true),
        };
        
        return await base.BuildAsync(context);
    }
}
