/*
 * Turns analyzed package models into a Markdown "Database Providers" section appended to a shared
 * StringBuilder. EF Core and MongoDB contexts are gathered from every package by their ContentType
 * string. A shared connection-string note comes first, followed by a table list and a collection
 * list. Any subsection without data writes nothing, but the blank separator lines between them are
 * still appended.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Analyzing.Models.Database;

namespace Volo.Abp.Studio.Documenting.Builders;

public class DatabaseLayerDocumentBuilder : IDocumentContributor, ITransientDependency
{
    public async Task BuildAsync(
        StringBuilder sb,
        List<PackageModel> packageModels
    )
    {
        // Items are chosen by the ContentType string and cast, as in the other builders.
        var efCoreDbContexts = packageModels
            .SelectMany(x => x.Contents.Where(y => y.ContentType == "efCoreDbContext").Cast<EfCoreDbContextAnalyzeModel>())
            .ToList();

        var mongoDbContexts = packageModels
            .SelectMany(x => x.Contents.Where(y => y.ContentType == "mongoDbContext").Cast<MongoDbContextAnalyzeModel>())
            .ToList();

        // With no contexts of either kind the whole section, heading included, is skipped.
        if (!efCoreDbContexts.Any() &&
            !mongoDbContexts.Any())
        {
            return;
        }

        sb.AppendLine("## Database Providers");
        sb.AppendLine();

        PrepareCommonDocumentation(sb, efCoreDbContexts, mongoDbContexts);
        sb.AppendLine();

        PrepareEfCoreDocumentation(sb, efCoreDbContexts);
        sb.AppendLine();

        PrepareMongoDbDocumentation(sb, mongoDbContexts);
    }

    private void PrepareCommonDocumentation(
        StringBuilder sb,
        List<EfCoreDbContextAnalyzeModel> efCoreDbContextModels,
        List<MongoDbContextAnalyzeModel> mongoDbContextModels
        )
    {
        // Only one name is reported, taken from the first EF Core context, or from the first
        // MongoDB context when there are no EF Core contexts; other contexts' names are ignored.
        var connectionStringName = string.Empty;

        if (efCoreDbContextModels.Any())
        {
            connectionStringName = efCoreDbContextModels.First().ConnectionStringName;
        }
        else if (mongoDbContextModels.Any())
        {
            connectionStringName = mongoDbContextModels.First().ConnectionStringName;
        }

        // A null or empty name drops the Common subsection, yet the blank line after this call is
        // still appended.
        if (string.IsNullOrEmpty(connectionStringName))
        {
            return;
        }

        sb.AppendLine($"### Common");
        sb.AppendLine($"#### Connection String");
        // With name "Books" this reads "This module uses `Books` for the connection string name…".
        sb.AppendLine($"This module uses `{connectionStringName}` for the connection string name. If you don't define a connection string with this name, it fallbacks to the `Default` connection string.");
        sb.AppendLine();
        sb.AppendLine($"See the [connection strings](https://abp.io/docs/latest/framework/fundamentals/connection-strings) documentation for details.");
    }

    private void PrepareEfCoreDocumentation(StringBuilder sb, List<EfCoreDbContextAnalyzeModel> dbContextModels)
    {
        if (!dbContextModels.Any())
        {
            return;
        }

        sb.AppendLine($"#### Entity Framework Core");
        sb.AppendLine($"Tables");
        sb.AppendLine();

        // Tables from every EF Core context are listed in order under one heading; a name found in
        // two contexts is written twice.
        foreach (var dbContextModel in dbContextModels)
        {
            foreach(var dbTable in dbContextModel.DatabaseTables)
            {
                sb.AppendLine($"- `{dbTable.Name}`");
            }
        }
    }

    private void PrepareMongoDbDocumentation(StringBuilder sb, List<MongoDbContextAnalyzeModel> dbContextModels)
    {
        if (!dbContextModels.Any())
        {
            return;
        }

        sb.AppendLine($"#### MongoDB");
        sb.AppendLine($"Collections");
        sb.AppendLine();

        // Collections from every MongoDB context are combined the same way, with no merging of
        // repeated names.
        foreach (var dbContextModel in dbContextModels)
        {
            foreach (var dbCollection in dbContextModel.DatabaseCollections)
            {
                sb.AppendLine($"- `{dbCollection.Name}`");
            }
        }
    }
}
