/*
 * Copies an existing string-encryption pass phrase from the target solution into generated
 * appsettings.json files. It runs only for configs implementing
 * ITemplateConfigWithEmptyStringEncryptionString. It first looks for a
 * StringEncryption.DefaultPassPhrase in the solution's files. If none is found it stops, leaving
 * the generated files unchanged.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class FillStringEncryptionStep : ModuleIntegrationStepBase
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        if (context.TemplateConfig is not ITemplateConfigWithEmptyStringEncryptionString config)
        {
            return;
        }

        var appSettingsFiles = context.Files.Where(f =>
            f.Name.EndsWith("appsettings.json", StringComparison.InvariantCultureIgnoreCase));

        var existingStringEncryption =
            await FindExistingStringEncryptionAsync(context, config.TargetSolutionPath);

        // With no value in the solution, the generated pass phrases are left as generated.
        if (existingStringEncryption == null)
        {
            return;
        }

        foreach (var file in appSettingsFiles)
        {
            var jObject = JObject.Parse(file.Content);

            var defaultPassPhraseToken =
                jObject["StringEncryption"]?["DefaultPassPhrase"];
            // Only an existing string token is replaced. A file lacking the key does not get one,
            // and only changed files are rewritten.
            if (defaultPassPhraseToken != null && defaultPassPhraseToken.Type == JTokenType.String)
            {
                jObject["StringEncryption"]!["DefaultPassPhrase"] = existingStringEncryption;
                file.SetContent(jObject.ToString(Formatting.Indented));
            }
        }
    }

    /// <summary>
    /// Returns the first DefaultPassPhrase found, in file order. Only null is skipped, so an empty
    /// string in an early file still wins. A non-string token is turned into text by ToString.
    /// </summary>
    private async Task<string> FindExistingStringEncryptionAsync(SolutionBuildPipelineContext context,
        string solutionPath)
    {
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        var appSettings = await GetAppSettingsFilesInSolutionAsync(context, solutionPath);

        foreach (var appSetting in appSettings)
        {
            var jObject = JObject.Parse(await fileSystem.File.ReadAllTextAsync(appSetting));

            var existingStringEncryption = jObject["StringEncryption"]?["DefaultPassPhrase"]?.ToString();
            if (existingStringEncryption != null)
            {
                return existingStringEncryption;
            }
        }

        return null;
    }
}
