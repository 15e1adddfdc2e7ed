/*
 * HTTP API layer package builder that wraps the base build in a telemetry activity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class HttpApiLayerPackageBuilder : PackageBuilderBase
{
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/HttpApiLayer";
    
    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        // await using disposes the activity only after base.BuildAsync completes, so the activity
        // spans the whole build.
        await using var _ = TelemetryService.TrackActivityAsync("AbpStudio.Solution.Add.Package.HttpApiLayer");
        return await base.BuildAsync(context);
    }
}
