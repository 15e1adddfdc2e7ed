using System.ComponentModel.DataAnnotations;

namespace Volo.Abp.Studio.Licensing;

/// <summary>
/// Values are explicit bytes from 0 to 5; the Display names are what show as edition labels.
/// </summary>
public enum StudioLicenseType : byte
{
    [Display(Name = "Community Edition")]
    CommunityEdition = 0,

    [Display(Name = "Personal Edition")]
    Personal = 1,

    [Display(Name = "Trial Edition")]
    Trial = 2,

    [Display(Name = "Team Edition")]
    Team = 3,

    [Display(Name = "Business Edition")]
    Business = 4,

    [Display(Name = "Enterprise Edition")]
    Enterprise = 5,

    // Group names the callers compare with: the free edition, the first paid edition and the
    // first of the higher tiers.
    OpenSource = CommunityEdition,
    Commercial = Personal,
    Explorer = Business

}
