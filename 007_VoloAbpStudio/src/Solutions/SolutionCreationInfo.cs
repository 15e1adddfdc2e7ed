/*
 * Holds the options chosen when a solution was created and renders them as a Markdown bullet list
 * through GetAsMarkdown. All options are strings except two string lists. Callers fill the
 * properties, and GetAsMarkdown then reads them without changing any. Yes/no switches are stored
 * as text and shown as Yes or No, while choice options are printed exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NUglify.Helpers;

namespace Volo.Abp.Studio.Solutions;

[Serializable]
public class SolutionCreationInfo
{
    /// <summary>
    /// Every option, yes/no switches included, is a string. GetAsMarkdown treats only the exact
    /// text "true" as on, so "True" or "1" print as No.
    /// </summary>
    public string Template { get; set; }
    public string CreatedAbpStudioVersion { get; set; }
    public string Tiered { get; set; }
    public string UiFramework { get; set; }
    public string DatabaseProvider { get; set; }
    public string DatabaseManagementSystem { get; set; }
    public string SeparateTenantSchema { get; set; }
    public string Theme { get; set; }
    public string ThemeStyle { get; set; }
    public string ThemeMenuPlacement { get; set; }
    public string MobileFramework { get; set; }
    public string ProgressiveWebApp { get; set; }
    public string PublicWebsite { get; set; }
    public string SocialLogin { get; set; }
    public string IncludeTests { get; set; }
    public string MultiTenancy { get; set; }
    public string DynamicLocalization { get; set; }
    public string KubernetesConfiguration { get; set; }
    public string GrafanaDashboard { get; set; }
    public string RunInstallLibs { get; set; }
    public string RunBundling { get; set; }
    public string UseLocalReferences { get; set; }
    public string DistributedEventBus { get; set; }
    public string CreateInitialMigration { get; set; }
    public string RunDbMigrator { get; set; }
    public string RunProgressiveWebAppSupport { get; set; }
    /// <summary>
    /// When null, the Optional Modules section is omitted. An empty list still prints its heading,
    /// with no items under it.
    /// </summary>
    public List<string> OptionalModules { get; set; }
    public string CreateCommand { get; set; }
    /// <summary>
    /// Printed only when the list has at least one entry, unlike OptionalModules.
    /// </summary>
    public List<string> SelectedLanguages { get; set; }
    public string DefaultLanguage { get; set; }
    public string Aspire { get; set; }
    /// <summary>
    /// Builds the lines in a fixed order that differs from the property order above. Each line ends
    /// with the environment newline added by AppendLine.
    /// </summary>
    public string GetAsMarkdown()
    {
        StringBuilder sb = new StringBuilder();

        // Template, both version lines, UI framework, theme and database provider are always
        // written. A null value interpolates as empty text, giving for example "- **Template**: ".
        sb.AppendLine($"- **Template**: {Template}");
        sb.AppendLine($"- **Created ABP Studio Version**: {CreatedAbpStudioVersion}");
        // This version is a fixed literal and is not read from any property.
        sb.AppendLine("- **Current ABP Studio Version**: 1.4.2");
        // Optional switches are skipped when IsNullOrWhiteSpace holds. Otherwise the comparison is
        // exact and case-sensitive: Tiered = "true" gives "Yes", while "false", "True" or "yes"
        // all give "No".
        if (!Tiered.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Tiered**: {(Tiered == "true" ? "Yes" : "No")}");
        }
        if (!MultiTenancy.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Multi-Tenancy**: {(MultiTenancy == "true" ? "Yes" : "No")}");
        };
        sb.AppendLine($"- **UI Framework**: {UiFramework}");
        sb.AppendLine($"- **Theme**: {Theme}");
        if (!ThemeStyle.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Theme Style**: {ThemeStyle}");
        };
        if (!ThemeMenuPlacement.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Theme Menu Placement**: {ThemeMenuPlacement}");
        }
        if (!RunInstallLibs.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Run Install Libs**: {(RunInstallLibs == "true" ? "Yes" : "No")}");
        }
        if (!RunBundling.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Run Bundling**: {(RunBundling == "true" ? "Yes" : "No")}");
        }
        if (!ProgressiveWebApp.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Progressive Web App**: {(ProgressiveWebApp == "true" ? "Yes" : "No")}");
        };
        if (!RunProgressiveWebAppSupport.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Run Progressive Web App Support**: {(RunProgressiveWebAppSupport == "true" ? "Yes" : "No")}");
        };
        sb.AppendLine($"- **Database Provider**: {DatabaseProvider}");
        // Text options like this one are skipped when blank and otherwise printed verbatim, with
        // no Yes/No mapping.
        if (!DatabaseManagementSystem.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Database Management System**: {DatabaseManagementSystem}");
        };
        if (!SeparateTenantSchema.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Separate Tenant Schema**: {(SeparateTenantSchema == "true" ? "Yes" : "No")}");
        }
        if (!CreateInitialMigration.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Create Initial Migration**: {(CreateInitialMigration == "true" ? "Yes" : "No")}");
        };
        if (!RunDbMigrator.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Run Db Migrator**: {(RunDbMigrator == "true" ? "Yes" : "No")}");
        };
        if (!MobileFramework.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Mobile Framework**: {MobileFramework}");
        };
        if (!PublicWebsite.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Public Website**: {(PublicWebsite == "true" ? "Yes" : "No")}");
        };
        if (!SocialLogin.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Social Login**: {(SocialLogin == "true" ? "Yes" : "No")}");
        };
        if (!IncludeTests.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Include Tests**: {(IncludeTests == "true" ? "Yes" : "No")}");
        };
        if (!DynamicLocalization.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Dynamic Localization**: {(DynamicLocalization == "true" ? "Yes" : "No")}");
        };
        if (!KubernetesConfiguration.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Kubernetes Configuration**: {(KubernetesConfiguration == "true" ? "Yes" : "No")}");
        };
        if (!GrafanaDashboard.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Grafana Dashboard**: {(GrafanaDashboard == "true" ? "Yes" : "No")}");
        };
        // The event bus is a named choice, so its text is printed as given rather than mapped to
        // Yes or No.
        if (!DistributedEventBus.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Distributed Event Bus**: {DistributedEventBus}");
        };
        if (!UseLocalReferences.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Use Local References**: {(UseLocalReferences == "true" ? "Yes" : "No")}");
        }
        if (!Aspire.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Aspire**: {(Aspire == "true" ? "Yes" : "No")}");
        };
        if (OptionalModules != null)
        {
            // Each module gets its own indented sub-bullet, in list order. Null or blank entries
            // still produce a bullet.
            sb.AppendLine("- **Optional Modules**:");
            foreach (var module in OptionalModules)
            {
                sb.AppendLine($"  * {module}");
            }
        }
        if (SelectedLanguages != null && SelectedLanguages.Count > 0)
        {
            sb.AppendLine("- **Selected Languages**:");
            // Names go on a single unbulleted line after the heading, joined by ", " with no
            // separator after the last one. For example, ["en", "tr"] yields "en, tr".
            for (int i = 0; i < SelectedLanguages.Count; i++)
            {
                var lang = SelectedLanguages[i];
                sb.Append($"{lang}");
                if (i < SelectedLanguages.Count - 1)
                {
                    sb.Append(", ");
                }
            }
            // Ends the language line. Without it, the Default Language entry would be appended to
            // the same line.
            sb.AppendLine();
        }
        if (!DefaultLanguage.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Default Language**: {DefaultLanguage}");
        };
        // Appended last, so when present the create command closes the list.
        if (!CreateCommand.IsNullOrWhiteSpace())
        {
            sb.AppendLine($"- **Create Command**: {CreateCommand}");
        }

        // The result always holds at least the six unconditional lines, even when every property
        // is null.
        return sb.ToString();
    }
}
