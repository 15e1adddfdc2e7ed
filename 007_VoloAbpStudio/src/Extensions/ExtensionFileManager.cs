/*
 * Edits the extensions JSON file at ExtensionConsts.FilePath with the read and save helpers of
 * JsonFileManagerBase. Each change loads the whole root object, edits its "extensions" array in
 * place and writes the whole object back. Entry names must be unique, compared case-insensitively
 * with ToLower. Non-NuGet entries must also have a unique slnPath. NuGet entries store a version
 * and the others store a slnPath. ListAsync reads the same file directly and deserializes it into
 * typed StudioExtensionInfo objects.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Json;
namespace Volo.Abp.Studio.Extensions;
public class ExtensionFileManager : JsonFileManagerBase, ITransientDependency
{
    public async Task AddAsync(StudioExtensionSourceType sourceType, string name, string version = null, string solutionPath = null)
    {
        var jExtensionObject = new JObject();
        jExtensionObject["type"] = sourceType.ToString();
        jExtensionObject["name"] = name;
        var jObject = await GetJsonObjectAsync(ExtensionConsts.FilePath);
        // When the "extensions" key is missing, the cast yields null. A new array is then attached
        // to the root, so the first add on a new file still saves a valid shape.
        var extensionsArray = (JArray)jObject["extensions"];
        if (extensionsArray == null)
        {
            extensionsArray = new JArray();
            jObject["extensions"] = extensionsArray;
        }
        if (sourceType == StudioExtensionSourceType.NuGet)
        {
            jExtensionObject["version"] = version;
        }
        else
        {
            // The path check runs only for non-NuGet sources, and solutionPath must not be null
            // here because ToLower on it would throw. Entries without slnPath fail the match
            // through the null-conditional.
            if (extensionsArray.Any(j => j["slnPath"]?.ToString().ToLower() == solutionPath.ToLower())) // check if already exists (with the same solution path)
            {
                throw new AbpStudioException("AbpStudio:ExtensionAlreadyExistsWithSameSolutionPath")
                    .WithData("SolutionPath", solutionPath);
            }
            jExtensionObject["slnPath"] = solutionPath;
        }
        // The name check runs after the type-specific checks, so a duplicate name is reported only
        // if the path check passed. For example, adding "MyExt" when "myext" exists throws
        // ExtensionAlreadyExistsWithSameName.
        var jsonElement = extensionsArray.FirstOrDefault(j => j["name"]?.ToString().ToLower() == name.ToLower());
        if (jsonElement != null) // check if already exists (with the same name)
        {
            throw new AbpStudioException("AbpStudio:ExtensionAlreadyExistsWithSameName")
                .WithData("Name", name);
        }
        extensionsArray.Add(jExtensionObject);
        await SaveJsonObjectAsync(ExtensionConsts.FilePath, jObject);
    }
    public async Task UpdateAsync(StudioExtensionSourceType sourceType, string oldName, string name, string version, string solutionPath = null)
    {
        var jObject = await GetJsonObjectAsync(ExtensionConsts.FilePath);
        var extensionsArray = (JArray)jObject["extensions"];
        if (extensionsArray == null)
        {
            throw new AbpStudioException("AbpStudio:StudioExtensionNotFound")
                .WithData("Name", name);
        }
        // The entry is found by oldName, while the not-found exception reports the new name.
        var jsonElement = extensionsArray.FirstOrDefault(j => j["name"]?.ToString().ToLower() == oldName.ToLower());
        if (jsonElement == null)
        {
            throw new AbpStudioException("AbpStudio:StudioExtensionNotFound")
                .WithData("Name", name);
        }
        // A clash is ignored when the old and new names differ only in case. For example, renaming
        // "Foo" to "FOO" finds itself and is allowed.
        if (extensionsArray.Any(j => j["name"]?.ToString().ToLower() == name.ToLower()) && oldName.ToLower() != name.ToLower()) // check if already exists (with the same name)
        {
            throw new AbpStudioException("AbpStudio:ExtensionAlreadyExistsWithSameName")
                .WithData("Name", name);
        }
        // The name is changed in the loaded object before the path check. If that check throws,
        // SaveJsonObjectAsync is never reached and the file stays as it was.
        jsonElement["name"] = name;
        if (sourceType == StudioExtensionSourceType.NuGet)
        {
            jsonElement["version"] = version;
        }
        else
        {
            var sameSolutionPathExtension = extensionsArray.FirstOrDefault(j => j["slnPath"]?.ToString().ToLower() == solutionPath.ToLower());
            // The path may already belong to the entry being edited, so only a different entry
            // with the same path counts as a clash.
            if (sameSolutionPathExtension != null && sameSolutionPathExtension != jsonElement)
            {
                throw new AbpStudioException("AbpStudio:ExtensionAlreadyExistsWithSameSolutionPath")
                    .WithData("SolutionPath", solutionPath);
            }
            jsonElement["slnPath"] = solutionPath;
        }
        await SaveJsonObjectAsync(ExtensionConsts.FilePath, jObject);
    }
    public async Task DeleteAsync(string name)
    {
        var jObject = await GetJsonObjectAsync(ExtensionConsts.FilePath);
        var extensionsArray = (JArray)jObject["extensions"];
        // With no extensions array, a delete does nothing. With an array that lacks the name, it
        // throws.
        if (extensionsArray == null)
        {
            return;
        }
        var jsonElement = extensionsArray.FirstOrDefault(j => j["name"]?.ToString().ToLower() == name.ToLower());
        if (jsonElement == null)
        {
            throw new AbpStudioException("AbpStudio:StudioExtensionNotFound")
                .WithData("Name", name);
        }
        extensionsArray.Remove(jsonElement);
        await SaveJsonObjectAsync(ExtensionConsts.FilePath, jObject);
    }
    public async Task<List<StudioExtensionInfo>> ListAsync()
    {
        var content = await FileSystem.File.ReadAllTextAsync(ExtensionConsts.FilePath);
        var config = Newtonsoft.Json.JsonConvert.DeserializeObject<StudioExtensionConfiguration>(content);
        // If the JSON deserializes to null or has no extensions list, an empty list is returned.
        return config?.Extensions ?? [];
    }
}
