/*
 * MongoDB package builder that sets ConnectionStringName before the base build.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class MongoDbPackageBuilder : PackageBuilderBase
{
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/MongoDb";
    
    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        // Always overwrites any supplied name with the solution's project name, such as Acme.
        context.Options["ConnectionStringName"] = context.SolutionName.ProjectName;

        return await base.BuildAsync(context);
    }
}
