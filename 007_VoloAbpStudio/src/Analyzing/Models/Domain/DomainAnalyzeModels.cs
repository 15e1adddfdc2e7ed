/*
 * Analysis items for the domain layer: aggregate roots, repository interfaces and domain services.
 * Each is a contentType tag plus an optional summary on top of the inherited namespace and name.
 */
using Volo.Abp.Studio.Analyzing.Models.Database;

namespace Volo.Abp.Studio.Analyzing.Models.Domain;

[PackageContentItemName(AnalyzeContentTypes.AggregateRoot)]
public class AggregateRootAnalyzeModel : PackageContentAnalyzeModel
{
    public string? Summary { get; set; }
}

[PackageContentItemName(AnalyzeContentTypes.RepositoryInterface)]
public class RepositoryInterfaceAnalyzeModel : PackageContentAnalyzeModel
{
    public string? Summary { get; set; }
}

[PackageContentItemName(AnalyzeContentTypes.DomainService)]
public class DomainServiceAnalyzeModel : PackageContentAnalyzeModel
{
    public string? Summary { get; set; }
}
