/*
 * Defines the contentType strings that link analysis items to their model classes. It also holds
 * the namespace-and-name type reference, and the EF Core and MongoDB context items with the tables
 * or collections they list.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.Analyzing.Models.Database;

/// <summary>The "contentType" values of the analysis items.</summary>
public static class AnalyzeContentTypes
{
    /// <summary>
    /// Each value here is the PackageContentItemName argument of exactly one model class among the
    /// analysis models. An item's contentType therefore picks a single class.
    /// </summary>
    public const string AbpModule = "abpModule";
    public const string EfCoreDbContext = "efCoreDbContext";
    public const string MongoDbContext = "mongoDbContext";
    public const string ApplicationService = "applicationService";
    public const string Permission = "permission";
    public const string AggregateRoot = "aggregateRoot";
    public const string RepositoryInterface = "repositoryInterface";
    public const string DomainService = "domainService";
    public const string Setting = "setting";
    public const string Feature = "feature";
}

/// <summary>A type reference in an analysis: its namespace and name.</summary>
public class TypeAnalyzeModel
{
    public string? Namespace { get; set; }

    /// <summary>
    /// Declared non-nullable but set to null! at first, so it stays null until something assigns
    /// it.
    /// </summary>
    public string Name { get; set; } = null!;
}

[PackageContentItemName(AnalyzeContentTypes.EfCoreDbContext)]
public class EfCoreDbContextAnalyzeModel : PackageContentAnalyzeModel
{
    /// <summary>The extension methods on ModelBuilder that configure the module's entities.</summary>
    public List<TypeAnalyzeModel> ModelBuilderExtensionMethods { get; set; } = new();

    public string? ConnectionStringName { get; set; }

    /// <summary>
    /// Both lists start empty rather than null, so a newly constructed model can be iterated
    /// without a null check.
    /// </summary>
    public List<DatabaseTableAnalyzeModel> DatabaseTables { get; set; } = new();
}

[PackageContentItemName(AnalyzeContentTypes.MongoDbContext)]
public class MongoDbContextAnalyzeModel : PackageContentAnalyzeModel
{
    public string? ConnectionStringName { get; set; }

    public List<DatabaseCollectionAnalyzeModel> DatabaseCollections { get; set; } = new();
}

public class DatabaseTableAnalyzeModel
{
    public string Name { get; set; } = null!;
}

public class DatabaseCollectionAnalyzeModel
{
    public string Name { get; set; } = null!;
}
