/*
 * Fills empty or placeholder connection strings in generated appsettings.json files with values
 * already used in the target solution. It runs only when the template config implements
 * ITemplateConfigWithEmptyDatabaseConnectionString. It first gathers every string connection
 * string from the solution's appsettings.json files. It then walks each generated file's
 * ConnectionStrings and replaces blank or old-placeholder values by name. A generated file without
 * a ConnectionStrings section is left as it is.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class FillDatabaseConnectionStringsStep : ModuleIntegrationStepBase
{
    /// <summary>
    /// Values treated like an empty entry, so they are also replaced.
    /// </summary>
    private static string[] OldPlaceholders = new[]
    {
        "Administration_Database",
        "BlobStoring_Database"
    };

    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithEmptyDatabaseConnectionString config)
        {
            return;
        }

        var appSettingsFiles = context.Files.Where(f =>
            f.Name.EndsWith("appsettings.json", StringComparison.InvariantCultureIgnoreCase));

        var databasesInSolution =
            await GetExistingDatabasesAsync(context, config.TargetSolutionPath);

        foreach (var file in appSettingsFiles)
        {
            var jObject = JObject.Parse(file.Content);

            var existingConnectionStringsToken = jObject["ConnectionStrings"];

            if (existingConnectionStringsToken == null)
            {
                continue;
            }

            // ToList takes a snapshot of the properties before their values are reassigned inside
            // the loop.
            foreach (var connectionStringProp in existingConnectionStringsToken.Children<JProperty>().ToList())
            {
                if (connectionStringProp.Value.Type != JTokenType.String) continue;

                var val = connectionStringProp.Value.ToString();
                // Only whitespace, empty or old-placeholder values pass. For example, "Default":
                // "" takes the solution's "Default" string if there is one, else
                // "Default_Database", while "Default": "Server=x" is kept.
                if (!val.IsNullOrWhiteSpace() && !OldPlaceholders.Contains(val)) continue;
                var database = connectionStringProp.Name;
                connectionStringProp.Value = databasesInSolution.ContainsKey(database)
                    ? databasesInSolution[database]
                    : $"{database}_Database";
            }

            // Any file with a ConnectionStrings section is written back indented, even when no
            // entry changed.
            file.SetContent(jObject.ToString(Formatting.Indented));
        }
    }

    /// <summary>
    /// Maps connection string name to value across all solution appsettings.json files, in the
    /// order the base class lists them. When a name repeats, the later file overwrites the earlier
    /// one, and non-string values are skipped.
    /// </summary>
    private async Task<Dictionary<string, string>> GetExistingDatabasesAsync(SolutionBuildPipelineContext context,
        string solutionPath)
    {
        var databasesInSolution = new Dictionary<string, string>();
        var jObjects = await GetAppSettingsFilesAsJObjectInSolutionAsync(context, solutionPath);

        foreach (var jObject in jObjects)
        {
            var connectionStringPropertiees = jObject["ConnectionStrings"];
            if (connectionStringPropertiees == null) continue;

            foreach (var connectionStringProp in connectionStringPropertiees.Children<JProperty>().ToList())
            {
                if (connectionStringProp.Value.Type != JTokenType.String) continue;

                databasesInSolution[connectionStringProp.Name] = connectionStringProp.Value.ToString();
            }
        }

        return databasesInSolution;
    }
}
