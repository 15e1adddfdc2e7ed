/*
 * Analysis item for a feature, adding an optional description to the inherited namespace and name.
 */
using Volo.Abp.Studio.Analyzing.Models.Database;

namespace Volo.Abp.Studio.Analyzing.Models.Feature;

[PackageContentItemName(AnalyzeContentTypes.Feature)]
public class FeatureAnalyzeModel : PackageContentAnalyzeModel
{
    public string? Description { get; set; }
}
