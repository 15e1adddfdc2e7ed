/*
 * Adds the assemblies of the listed extensions as ABP plug-in sources for a UI or CLI application.
 * When the extension feature is unavailable, only the NuGet-sourced standard solution templates
 * extension is loaded. An extension that is not installed adds no files, because
 * GetExtensionAssemblies returns an empty array for it.
 */
using Volo.Abp.Modularity.PlugIns;
using Volo.Abp.Studio.Licensing;

namespace Volo.Abp.Studio.Extensions;

public static class StudioAbpApplicationCreationOptionsExtensions
{
    public static void LoadAbpStudioExtensions(
        this AbpApplicationCreationOptions options, StudioExtensionApplicationType type)
    {
        var extensions = StudioExtensionLoader.GetExtensions();
        foreach (var extension in extensions)
        {
            if (StudioModelHandler.IsExtensionFeatureAvailable())
            {
                options.PlugInSources.AddFiles(StudioExtensionLoader.GetExtensionAssemblies(extension, type));
            }
            else
            {
                if (extension.Name == "Volo.Abp.Studio.Extensions.StandardSolutionTemplates" && extension.Type == StudioExtensionSourceType.NuGet)
                {
                    options.PlugInSources.AddFiles(StudioExtensionLoader.GetExtensionAssemblies(extension, type));
                }
            }
        }
    }
}
