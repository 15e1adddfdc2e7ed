/*
 * String identifiers for the two database providers, Entity Framework Core and MongoDB, gathered
 * in All.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common.Types;

public static class DatabaseProviderTypes
{
    public const string EntityFrameworkCore = "ef";
    public const string MongoDb = "mongodb";

    public static readonly string[] All =
    {
        EntityFrameworkCore,
        MongoDb
    };
}
