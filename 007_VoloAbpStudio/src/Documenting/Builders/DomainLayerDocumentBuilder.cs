/*
 * Appends a Markdown "Domain Layer" section to a shared StringBuilder, built from analyzed package
 * contents. BuildAsync collects the content items of five content types across all packages and
 * casts each group to its model type. If all five lists are empty it writes nothing. Otherwise it
 * writes the heading and calls the five section writers in a fixed order, with blank lines between
 * them. The aggregate, repository and domain-service sections are skipped when empty, while the
 * settings and features sections always print a heading, with a fallback sentence when they have
 * no entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Analyzing.Models.Domain;
using Volo.Abp.Studio.Analyzing.Models.Feature;
using Volo.Abp.Studio.Analyzing.Models.Setting;

namespace Volo.Abp.Studio.Documenting.Builders;

public class DomainLayerDocumentBuilder : IDocumentContributor, ITransientDependency
{
    /// <summary>
    /// Contains no await, so the work runs synchronously and the returned task is already complete.
    /// </summary>
    public async Task BuildAsync(StringBuilder sb, List<PackageModel> packageModels)
    {
        // Cast assumes every item tagged "aggregateRoot" is an AggregateRootAnalyzeModel; the four
        // queries below make the same assumption for their own types. An item of another type
        // throws InvalidCastException when ToList enumerates the query.
        var aggregateModels = packageModels
            .SelectMany(x =>
                x.Contents.Where(y => y.ContentType == "aggregateRoot")
            ).Cast<AggregateRootAnalyzeModel>().ToList();

        var repositoryInterfaceModels = packageModels
            .SelectMany(x =>
                x.Contents.Where(y => y.ContentType == "repositoryInterface")
            ).Cast<RepositoryInterfaceAnalyzeModel>().ToList();

        var domainServiceModels = packageModels
            .SelectMany(x =>
                x.Contents.Where(y => y.ContentType == "domainService")
            ).Cast<DomainServiceAnalyzeModel>().ToList();
        
        var settingModels = packageModels
            .SelectMany(x =>
                x.Contents.Where(y => y.ContentType == "setting")
            ).Cast<SettingAnalyzeModel>().ToList();
            
        var featureModels = packageModels
            .SelectMany(x =>
                x.Contents.Where(y => y.ContentType == "feature")
            ).Cast<FeatureAnalyzeModel>().ToList();

        const string prefix = "## Domain Layer";

        // If any one list has entries, the whole section is written. For example, a single setting
        // still yields the heading, the setting bullet and the "doesn't define any feature"
        // sentence.
        if (!aggregateModels.Any() &&
            !repositoryInterfaceModels.Any() &&
            !domainServiceModels.Any() &&
            !settingModels.Any() &&
            !featureModels.Any())
        {
            return;
        }
        
        sb.AppendLine(prefix);
        
        sb.AppendLine();
        
        // Blank lines are appended even when a section writes nothing, so skipped sections leave
        // several empty lines in a row.
        PrepareAggregateRootDocumentation(sb, aggregateModels);

        sb.AppendLine();
        
        PrepareRepositoryDocumentation(sb, repositoryInterfaceModels);
        
        sb.AppendLine();
        
        PrepareDomainServiceDocumentation(sb, domainServiceModels);
        
        sb.AppendLine();
        
        PrepareSettingDocumentation(sb, settingModels);
        
        sb.AppendLine();
        
        PrepareFeatureDocumentation(sb, featureModels);
    }

    private void PrepareAggregateRootDocumentation(StringBuilder sb, List<AggregateRootAnalyzeModel> aggregateRootModels)
    {
        if (!aggregateRootModels.Any())
        {
            return;
        }
        
        sb.AppendLine("### Aggregates");
        
        sb.AppendLine("This module follows the [Entity Best Practices & Conventions](https://abp.io/docs/latest/framework/architecture/best-practices/entities) guide.");

        foreach (var model in aggregateRootModels)
        {
            // A summary is appended after a colon only when it has visible text; the null
            // otherwise interpolates as empty text, giving "- `Name`" rather than "- `Name`: ".
            var summary = !string.IsNullOrWhiteSpace(model.Summary) ? $": {model.Summary}" : null;
            sb.AppendLine($"- `{model.Name}`{summary}");
        }
    }
    
    private void PrepareRepositoryDocumentation(StringBuilder sb, List<RepositoryInterfaceAnalyzeModel> repositoryInterfaceModels)
    {
        if (!repositoryInterfaceModels.Any())
        {
            return;
        }
        
        sb.AppendLine("### Repositories");
        
        sb.AppendLine("This module follows the [Repository Best Practices & Conventions](https://abp.io/docs/latest/framework/architecture/best-practices/repositories) guide.");

        sb.AppendLine("Following custom repositories are defined for this module:");
        
        foreach (var model in repositoryInterfaceModels)
        {
            var summary = !string.IsNullOrWhiteSpace(model.Summary) ? $": {model.Summary}" : null;
            sb.AppendLine($"- `{model.Name}`{summary}");
        }
    }
    
    private void PrepareDomainServiceDocumentation(StringBuilder sb, List<DomainServiceAnalyzeModel> domainServiceModels)
    {
        if (!domainServiceModels.Any())
        {
            return;
        }
        
        sb.AppendLine("### Domain Services");
        
        sb.AppendLine("This module follows the [Domain Services Best Practices & Conventions](https://abp.io/docs/latest/framework/architecture/best-practices/domain-services) guide.");

        foreach (var model in domainServiceModels)
        {
            // Unlike aggregates and repositories, the summary goes on its own line under the
            // bullet instead of inline.
            sb.AppendLine($"- `{model.Name}`");
            
            if (!string.IsNullOrWhiteSpace(model.Summary))
            {
                sb.AppendLine(model.Summary);
            }
        }
    }
    
    private void PrepareSettingDocumentation(StringBuilder sb, List<SettingAnalyzeModel> settingModels)
    {
        // The heading is written before the empty check, so this section always appears once
        // BuildAsync gets past its early return.
        sb.AppendLine("### Settings");
        
        if (!settingModels.Any())
        {
            sb.AppendLine("This module doesn't define any setting.");
            return;
        }

        foreach (var model in settingModels)
        {
            // Description is interpolated unchecked, so a null or empty description leaves a
            // trailing "- `Name` : ".
            sb.AppendLine($"- `{model.Name}` : {model.Description}");
        }
    }
    
    private void PrepareFeatureDocumentation(StringBuilder sb, List<FeatureAnalyzeModel> featureModels)
    {
        // Mirrors the settings section: the heading is always written, with a fallback sentence
        // when the list is empty.
        sb.AppendLine("### Features");
        
        if (!featureModels.Any())
        {
            sb.AppendLine("This module doesn't define any feature.");
            return;
        }

        foreach (var model in featureModels)
        {
            sb.AppendLine($"- `{model.Name}` : {model.Description}");
        }
    }
}
