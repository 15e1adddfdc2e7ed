/*
 * Version strings for a solution's ABP Framework, commercial, Studio and LeptonX packages and
 * target .NET framework; each may be null.
 */
namespace Volo.Abp.Studio.Solutions;

public class SolutionVersionInfo
{
    public string? AbpFramework { get; set; }
    public string? AbpCommercial { get; set; }
    public string? AbpStudio { get; set; }
    public string? LeptonX { get; set; }
    public string? TargetDotnetFramework { get; set; }

    /// <summary>
    /// LeptonX and target framework default to null, so callers passing three arguments leave them
    /// unset.
    /// </summary>
    public SolutionVersionInfo(
        string? abpFramework,
        string? abpCommercial,
        string? abpStudio,
        string? leptonX = null,
        string? targetDotnetFramework = null)
    {
        AbpFramework = abpFramework;
        AbpCommercial = abpCommercial;
        AbpStudio = abpStudio;
        LeptonX = leptonX;
        TargetDotnetFramework = targetDotnetFramework;
    }
}
