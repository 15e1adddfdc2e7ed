/*
 * Blazor Server host builder that picks a random port for the template and installs client
 * libraries after the package is generated.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class HostBlazorServerPackageBuilder : PackageBuilderBase
{
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/HostBlazorServer";
    
    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        // The port is drawn from the 50000–60000 range and exposed as blazor.Port before the base
        // build runs.
        var port = await RandomPortService.GenerateAsync(50000, 60000);
        context.MainScribanScriptObject["blazor"] = new { Port = port };
        
        var packages = await base.BuildAsync(context);
        
        await RunInstallLibsAsync(context.Directory);
        
        return packages;
    }
}
