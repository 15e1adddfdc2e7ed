using System.Collections.Generic;

namespace Volo.Abp.Studio.Analyzing.Models.Database;

/// <summary>The "contentType" values of the analysis items.</summary>
public static class AnalyzeContentTypes
{
    public const string AbpModule = "abpModule";
    public const string EfCoreDbContext = "efCoreDbContext";
    public const string MongoDbContext = "mongoDbContext";
}

/// <summary>A type reference in an analysis: its namespace and name.</summary>
public class TypeAnalyzeModel
{
    public string? Namespace { get; set; }

    public string Name { get; set; } = null!;
}

[PackageContentItemName(AnalyzeContentTypes.EfCoreDbContext)]
public class EfCoreDbContextAnalyzeModel : PackageContentAnalyzeModel
{
    /// <summary>The extension methods on ModelBuilder that configure the module's entities.</summary>
    public List<TypeAnalyzeModel> ModelBuilderExtensionMethods { get; set; } = new();
}

[PackageContentItemName(AnalyzeContentTypes.MongoDbContext)]
public class MongoDbContextAnalyzeModel : PackageContentAnalyzeModel
{
}
