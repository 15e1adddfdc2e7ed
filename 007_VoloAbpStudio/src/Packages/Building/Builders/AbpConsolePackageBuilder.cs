/*
 * Console package builder that publishes a config object to the main Scriban script object and
 * then defers to the base build.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Building.Builders;

public class AbpConsolePackageBuilder : PackageBuilderBase
{
    protected override string TemplatePath { get; set; } = "/Volo/Abp/Studio/TextTemplates/Dotnet/AbpConsole";

    public async override Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        // Set before base.BuildAsync so that it exists when that build runs. RootNamespace drops
        // the dots, so Acme.Tool becomes AcmeTool.
        context.MainScribanScriptObject["config"] = new
        {
            LocalAbpPath = context.LocalAbpPath,
            Name = context.Name,
            RootNamespace = context.Name.Replace(".", ""),
            TargetFramework = "net9.0",
            AbpVersion = "9.0.*",
            NugetVersion = "9.3.6",
            Options = DictionaryHelper.GetDictionaryAsAnonObject(context.Options, true)
        };
        return await base.BuildAsync(context);
    }
}
