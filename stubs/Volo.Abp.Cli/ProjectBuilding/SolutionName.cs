// Stands in for the command-line host's solution name (namespace Volo.Abp.Cli.ProjectBuilding).
namespace Volo.Abp.Cli.ProjectBuilding;

public class SolutionName
{
    /// <summary>The part before the first dot, e.g. "Acme" for "Acme.Shop"; null for a one-part name.</summary>
    public string? CompanyName { get; }

    /// <summary>The rest, e.g. "Shop" for "Acme.Shop", or the whole one-part name.</summary>
    public string ProjectName { get; }

    public string FullName => CompanyName == null ? ProjectName : CompanyName + "." + ProjectName;

    public SolutionName(string? companyName, string projectName)
    {
        CompanyName = companyName;
        ProjectName = projectName;
    }

    public static SolutionName Parse(string fullName)
    {
        var dot = fullName.IndexOf('.');
        return dot < 0
            ? new SolutionName(null, fullName)
            : new SolutionName(fullName[..dot], fullName[(dot + 1)..]);
    }
}
