/*
 * Analysis item for a module class, with only the inherited fields.
 */
using Volo.Abp.Studio.Analyzing.Models.Database;

namespace Volo.Abp.Studio.Analyzing.Models.Module;

[PackageContentItemName(AnalyzeContentTypes.AbpModule)]
public class AbpModuleAnalyzeModel : PackageContentAnalyzeModel
{
}
