/*
 * Creates and edits package description files, which are JSON objects holding an optional role
 * and, under "proxies", C# proxy entries in "csharp" and JavaScript proxy entries in "Javascript".
 * Each editing method reads the whole file through the base class's GetJsonObjectAsync, changes
 * the in-memory tree and writes the whole tree back with SaveJsonObjectAsync. Proxy entries are
 * keyed by the name the matching record type computes from application name and module, so one
 * entry exists per pair. The key spellings here must match the ones PackageInfoLoader reads back.
 */
using System.IO;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.Packages.Proxy;

namespace Volo.Abp.Studio.Packages;

public class PackageFileManager : JsonFileManagerBase, ITransientDependency
{
    private readonly IPackageStore _packageStore;

    public PackageFileManager(IPackageStore packageStore)
    {
        _packageStore = packageStore;
    }

    /// <summary>
    /// Builds the parent folder first so the save cannot fail on a missing directory. An existing
    /// file is deleted when overrideExisting is true and rejected with AbpStudioException
    /// otherwise. A role of " lib " is written as {"role": "lib"}, while a null or whitespace role
    /// gives an empty object "{}".
    /// </summary>
    public async Task CreateAsync(string packagePath, [CanBeNull] string role = null, bool overrideExisting = false)
    {
        Check.NotNullOrWhiteSpace(packagePath, nameof(packagePath));

        var folderPath = Path.GetDirectoryName(packagePath);
        if (!FileSystem.Directory.Exists(folderPath))
        {
             FileSystem.Directory.CreateDirectory(folderPath);
        }

        if (FileSystem.File.Exists(packagePath))
        {
            if (overrideExisting)
            {
                FileSystem.File.Delete(packagePath);
            }
            else
            {
                throw new AbpStudioException("AbpStudio:PackageAlreadyExist")
                    .WithData("Path", packagePath);
            }
        }

        var rootObject = new JObject();
        if(!string.IsNullOrWhiteSpace(role))
        {
            rootObject.Add("role", role.Trim());
        }

        await SaveFileContentAsync(packagePath, rootObject.ToString(Formatting.Indented));
    }

    /// <summary>
    /// Writes the file back only when a "csharp" node exists. If that node exists but is not an
    /// object, nothing is removed, yet the file is still saved. A missing entry is ignored
    /// silently.
    /// </summary>
    public async Task RemoveCsharpProxyAsync(string packagePath, string applicationName, string module)
    {
        Check.NotNullOrWhiteSpace(packagePath, nameof(packagePath));

        var jsonObject = await GetJsonObjectAsync(packagePath);
        var proxiesValue = GetProxiesObject(jsonObject)["csharp"];
        if (proxiesValue != null)
        {
            var proxies = proxiesValue as JObject;
            // The key is computed the same way CreateOrUpdateCsharpProxyAsync computes it, so
            // removal finds the entry written there.
            proxies?.Property(PackageCsharpProxyRecord.CalculateUniqueProxyName(applicationName, module))?.Remove();
            await SaveJsonObjectAsync(packagePath, jsonObject);
        }
    }

    /// <summary>
    /// applicationName is the one proxy argument not checked for null or whitespace before it is
    /// used to compute the key.
    /// </summary>
    public async Task CreateOrUpdateCsharpProxyAsync(
        string targetPackagePath,
        string applicationName, 
        string module, 
        string folder, 
        string url, 
        string serviceType,
        bool withoutContracts)
    {
        Check.NotNullOrWhiteSpace(targetPackagePath, nameof(targetPackagePath));
        Check.NotNullOrWhiteSpace(module, nameof(module));
        Check.NotNullOrWhiteSpace(folder, nameof(folder));
        Check.NotNullOrWhiteSpace(url, nameof(url));
        Check.NotNullOrWhiteSpace(serviceType, nameof(serviceType));

        var jsonObject = await GetJsonObjectAsync(targetPackagePath);
        var proxiesObj = GetProxiesObject(jsonObject).GetOrCreateProperty("csharp");

        var uniqueName = PackageCsharpProxyRecord.CalculateUniqueProxyName(applicationName, module);
        // A JObject indexer returns null for a missing key, so this branch inserts a new entry.
        if (proxiesObj[uniqueName] == null)
        {
            proxiesObj[uniqueName] = new JObject
            {
                {"applicationName", applicationName},
                {"module", module},
                {"url", url},
                {"folder", folder},
                {"serviceType", serviceType},
                {"withoutContracts", withoutContracts}
            };
        }
        else
        {
            // applicationName and module already feed the key, so only the remaining fields are
            // overwritten.
            var targetObj = proxiesObj[uniqueName];
            targetObj["url"] = url;
            targetObj["folder"] = folder;
            targetObj["serviceType"] = serviceType;
            targetObj["withoutContracts"] = withoutContracts;
        }

        await SaveJsonObjectAsync(targetPackagePath, jsonObject);
    }

    public async Task RemoveJavascriptProxyAsync(string packagePath, string applicationName, string module)
    {
        Check.NotNullOrWhiteSpace(packagePath, nameof(packagePath));

        var jsonObject = await GetJsonObjectAsync(packagePath);
        // Uses the capitalised "Javascript" key that CreateOrUpdateJavascriptProxyAsync writes and
        // the loader reads.
        var proxiesValue = GetProxiesObject(jsonObject)["Javascript"];
        if (proxiesValue != null)
        {
            var proxies = proxiesValue as JObject;
            proxies?.Property(PackageJavascriptProxyRecord.CalculateUniqueProxyName(applicationName, module))?.Remove();
            await SaveJsonObjectAsync(packagePath, jsonObject);
        }
    }

    public async Task CreateOrUpdateJavascriptProxyAsync(
        string targetPackagePath,
        string applicationName, 
        string module, 
        string output, 
        string url, 
        string serviceType)
    {
        Check.NotNullOrWhiteSpace(targetPackagePath, nameof(targetPackagePath));
        Check.NotNullOrWhiteSpace(module, nameof(module));
        Check.NotNullOrWhiteSpace(output, nameof(output));
        Check.NotNullOrWhiteSpace(url, nameof(url));
        Check.NotNullOrWhiteSpace(serviceType, nameof(serviceType));

        var jsonObject = await GetJsonObjectAsync(targetPackagePath);
        var proxiesObj = GetProxiesObject(jsonObject).GetOrCreateProperty("Javascript");

        var uniqueName = PackageJavascriptProxyRecord.CalculateUniqueProxyName(applicationName, module);
        if (proxiesObj[uniqueName] == null)
        {
            proxiesObj[uniqueName] = new JObject
            {
                {"applicationName", applicationName},
                {"module", module},
                {"url", url},
                {"output", output},
                {"serviceType", serviceType},
            };
        }
        else
        {
            var targetObj = proxiesObj[uniqueName];
            targetObj["url"] = url;
            targetObj["output"] = output;
            targetObj["serviceType"] = serviceType;
        } 

        await SaveJsonObjectAsync(targetPackagePath, jsonObject);
    }

    /// <summary>
    /// Every proxy method goes through this so all entries share the same top-level "proxies" node.
    /// </summary>
    private JObject GetProxiesObject(JObject root)
    {
        return root.GetOrCreateProperty("proxies");
    }
}
