/*
 * Blazor WebAssembly host builder that can link the generated app to a backend package. It exposes
 * a random SSL port and the backend's launch URL to the template, bundles after generation, and
 * adds the app's origin to CORS in the backend's appsettings.json.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class HostBlazorWebAssemblyPackageBuilder : PackageBuilderBase
{
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/HostBlazorWebAssembly";

    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        var backendProject = FindBackendProject(context);
        
        var sslPort = await RandomPortService.GenerateAsync(50000, 60000);
        // The placeholder <your-backend-url> is used when no backend is selected or no launch URL
        // is found.
        context.MainScribanScriptObject["blazor"] = new { SslPort = sslPort, BackendUrl = backendProject != null ? await FindBackendProjectUrlAsync(backendProject) ?? "<your-backend-url>" : "<your-backend-url>"};
        
        var packages = await base.BuildAsync(context);

        await RunBundleAsync(context.Directory);

        await TryAddCorsOriginToBackendAsync(backendProject, sslPort);

        return packages;
    }

    protected virtual async Task TryAddCorsOriginToBackendAsync(ModulePackageInfo backendProject, int sslPort)
    {
        if (backendProject == null)
        {
            return;
        }
        
        var appsettingsFile = FileSystem.Path.Combine(FileSystem.Path.GetDirectoryName(backendProject.Path), "appsettings.json");

        // Nothing is changed when the backend folder has no appsettings.json.
        if (!FileSystem.File.Exists(appsettingsFile))
        {
            return;
        }

        await AppSettingsFileManager.AddCorsAsync(appsettingsFile, $"https://localhost:{sslPort}");
    }
    
    protected virtual async Task<string> FindBackendProjectUrlAsync(ModulePackageInfo backendProject)
    {
        return await LaunchSettingsFileManager.FindLaunchUrlAsync(FileSystem.Path.GetDirectoryName(backendProject.Path));
    }
    
    protected virtual ModulePackageInfo FindBackendProject(PackageBuilderContext context)
    {
        // The backend option names a key in the module's packages. A missing option or an unknown
        // key gives null.
        return context.Options.GetOrDefault("backend") != null
            ? context.Module.Packages.GetOrDefault(context.Options.GetOrDefault("backend"))
            : null;
    }
}
