/*
 * Turns analyzed package models into a Markdown "Application Layer" section appended to a shared
 * StringBuilder. It picks application services and permissions out of every package's contents by
 * their ContentType string, then writes one bullet list for each kind. Each subsection writes
 * nothing when its list is empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Analyzing.Models.Application;
using Volo.Abp.Studio.Analyzing.Models.Authorization;

namespace Volo.Abp.Studio.Documenting.Builders;

public class ApplicationLayerDocumentBuilder : IDocumentContributor, ITransientDependency
{
    public async Task BuildAsync(
        StringBuilder sb,
        List<PackageModel> packageModels
        )
    {
        // Items are chosen by the ContentType string and then cast, so selection depends on that
        // string, not on the runtime type.
        var applicationServices = packageModels
            .SelectMany(x => x.Contents.Where(y => y.ContentType == "applicationService").Cast<ApplicationServiceAnalyzeModel>())
            .ToList();

        var permissions = packageModels
            .SelectMany(x => x.Contents.Where(y => y.ContentType == "permission").Cast<PermissionAnalyzeModel>())
            .ToList();

        // Returning before any heading means a package set with neither services nor permissions
        // adds nothing to the builder.
        if (!applicationServices.Any() &&
            !permissions.Any())
        {
            return;
        }

        sb.AppendLine("## Application Layer");
        sb.AppendLine();

        PrepareApplicationServiceDocumentation(sb, applicationServices);
        sb.AppendLine();

        PreparePermissionDocumentation(sb, permissions);
    }

    private void PrepareApplicationServiceDocumentation(
        StringBuilder sb,
        List<ApplicationServiceAnalyzeModel> appServiceModels
        )
    {
        if (!appServiceModels.Any())
        {
            return;
        }

        sb.AppendLine("### Application Services");

        foreach (var appServiceModel in appServiceModels)
        {
            var line = $"- `{appServiceModel.Name}`";
            // ImplementingInterfaces may be null, which leaves this null and is handled by the
            // check below.
            var implementingInterfaceNames = appServiceModel.ImplementingInterfaces?.Select(x => $"'{x.Name}'").ToList();

            if (implementingInterfaceNames != null && implementingInterfaceNames.Any())
            {
                // Names are joined by a comma with no space: interfaces IBookAppService and IFoo
                // give " (implements 'IBookAppService','IFoo')".
                line += $" (implements {string.Join(',', implementingInterfaceNames)})";
            }

            if (!string.IsNullOrWhiteSpace(appServiceModel.Summary))
            {
                // Added only when the summary has visible text, e.g. "- `BookAppService`: Manages
                // books."
                line += ": " + appServiceModel.Summary;
            }

            sb.AppendLine(line);
        }
    }

    private void PreparePermissionDocumentation(StringBuilder sb, List<PermissionAnalyzeModel> permissionModels)
    {
        if (!permissionModels.Any())
        {
            return;
        }

        sb.AppendLine("### Permissions");

        foreach (var permissionModel in permissionModels)
        {
            // DisplayName is written as is, so an empty one still leaves "- `Name`: ".
            sb.AppendLine($"- `{permissionModel.Name}`: {permissionModel.DisplayName}");
        }
    }
}
