/*
 * Analysis item for a permission, adding a display name to the inherited namespace and name.
 */
using Volo.Abp.Studio.Analyzing.Models.Database;

namespace Volo.Abp.Studio.Analyzing.Models.Authorization;

[PackageContentItemName(AnalyzeContentTypes.Permission)]
public class PermissionAnalyzeModel : PackageContentAnalyzeModel
{
    public string? DisplayName { get; set; }
}
