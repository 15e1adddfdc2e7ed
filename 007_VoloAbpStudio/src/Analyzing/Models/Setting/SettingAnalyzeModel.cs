/*
 * Analysis item for a setting, adding an optional description to the inherited namespace and name.
 */
using Volo.Abp.Studio.Analyzing.Models.Database;

namespace Volo.Abp.Studio.Analyzing.Models.Setting;

[PackageContentItemName(AnalyzeContentTypes.Setting)]
public class SettingAnalyzeModel : PackageContentAnalyzeModel
{
    public string? Description { get; set; }
}
