/*
 * Keeps a JSON history of solution-creation settings in a file whose root holds a "solutions"
 * object keyed by config Id. AddToHistoryAsync serializes a config, strips secrets and
 * default-choice fields, tags it with the template name and a creation time, appends it, trims the
 * history to the record limit and saves the whole root. ReadConfigFromHistoryAsync returns a
 * stored config by Id. Both go through GetFileRootAsync, which creates the file when it is
 * missing.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.Solutions;

public class SolutionCreationHistoryManager : JsonFileManagerBase, ITransientDependency
{
    private readonly IJsonSerializer _jsonSerializer;

    public SolutionCreationHistoryManager(IJsonSerializer jsonSerializer)
    {
        _jsonSerializer = jsonSerializer;
    }

    public async Task<JObject> ReadConfigFromHistoryAsync(string id)
    {
        // Relies on the root having a "solutions" object, which GetFileRootAsync writes when it
        // first creates the file.
        var solutions = (JObject)(await GetFileRootAsync())["solutions"];
        
        // An Id not in the history raises an Information-level exception with the Id attached.
        if (solutions[id] == null)
        {
            throw new AbpStudioException("AbpStudio:SolutionNotFoundInHistory", logLevel: LogLevel.Information)
                .WithData("Id", id);
        }

        return (JObject)solutions[id]["config"];
    }

    public async Task AddToHistoryAsync(SolutionBuilderTemplateConfig config, string templateName)
    {
        // ClearConfigObject removes properties by camel-cased member name, so this relies on the
        // serializer writing camel-case property names.
        var configAsObject = JObject.Parse(_jsonSerializer.Serialize(config));
        var cleannedConfigJson = await ClearConfigObject(config, configAsObject);

        cleannedConfigJson.Add("templateName", templateName);
        
        var solutionContentObj = new JObject();
        // Local time, stored as MM/dd/yyyy HH:mm text with no seconds or time zone.
        solutionContentObj.Add("creationTime", $"{DateTime.Now:MM/dd/yyyy HH:mm}");
        solutionContentObj.Add("config", cleannedConfigJson);
        
        var root = await GetFileRootAsync();
        var solutions = (JObject)root["solutions"];
        
        // JObject.Add throws if this Id is already recorded, so each config Id can be stored only
        // once.
        solutions.Add(config.Id, solutionContentObj);
        // Runs after the add so the limit counts the new record.
        await ApplyHistoryRecordLimitAsync(solutions);
        await SaveJsonObjectAsync(AbpStudioPaths.SolutionCreationHistoryFile, root);
    }

    private async Task ApplyHistoryRecordLimitAsync(JObject solutions)
    {
        // Removes at most one record per call, the first property. Because records are appended,
        // that is the oldest, and one add followed by one removal keeps the count at the limit.
        if (solutions.Properties().Count() <= AbpStudioConsts.SolutionCreationHistoryRecordLimit)
        {
            return;
        }

        solutions.Properties().First().Remove();
    }

    private async Task<JObject> GetFileRootAsync()
    {
        // On first use this writes a root with an empty solutions object, so both readers and
        // AddToHistoryAsync can cast root["solutions"].
        if (!FileSystem.File.Exists(AbpStudioPaths.SolutionCreationHistoryFile))
        {
            var rootObj = new JObject();
            rootObj.Add("solutions", new JObject());
            await FileSystem.File.WriteAllTextAsync(AbpStudioPaths.SolutionCreationHistoryFile, rootObj.ToString());
            return rootObj;
        }
        
        return await GetJsonObjectAsync(AbpStudioPaths.SolutionCreationHistoryFile);
    }

    /// <summary>
    /// Removes a field only when the config implements the interface that declares it, and leaves
    /// other properties unchanged. Because the pass phrases and certificate password are removed, a
    /// config read back from the history does not carry them.
    /// </summary>
    private async Task<JObject> ClearConfigObject(SolutionBuilderTemplateConfig config,
        JObject configAsObject)
    {
        if (config is ITemplateConfigWithStringEncryption)
        {
            configAsObject.Remove(nameof(ITemplateConfigWithStringEncryption.DefaultPassPhrase).ToCamelCase());
        }

        if (config is ITemplateConfigWithAuthServerStringEncryption)
        {
            configAsObject.Remove(nameof(ITemplateConfigWithAuthServerStringEncryption.AuthServerDefaultPassPhrase).ToCamelCase());
        }

        if (config is ITemplateConfigWithKestrelCertificatesDefaultPassword)
        {
            configAsObject.Remove(nameof(ITemplateConfigWithKestrelCertificatesDefaultPassword.KestrelCertificatesDefaultPassword).ToCamelCase());
        }

        if (config is ITemplateConfigWithUiFramework)
        {
            configAsObject.Remove(nameof(ITemplateConfigWithUiFramework.DefaultUiFramework).ToCamelCase());
        }

        if (config is ITemplateConfigWithMobileFramework)
        {
            configAsObject.Remove(nameof(ITemplateConfigWithMobileFramework.DefaultMobileFramework).ToCamelCase());
        }

        if (config is ITemplateConfigWithDatabaseProvider)
        {
            configAsObject.Remove(nameof(ITemplateConfigWithDatabaseProvider.DefaultDatabaseProvider).ToCamelCase());
        }

        if (config is ITemplateConfigWithDatabaseManagementSystem)
        {
            configAsObject.Remove(nameof(ITemplateConfigWithDatabaseManagementSystem.DefaultDatabaseManagementSystem).ToCamelCase());
        }
        
        return configAsObject;
    }
}
