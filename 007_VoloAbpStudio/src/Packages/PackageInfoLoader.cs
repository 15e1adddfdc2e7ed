/*
 * Turns package JSON, either read from disk or passed in as text, into PackageInfo objects. It
 * reads the role, the npm dependencies, the C# and JavaScript proxy entries and the analyzing
 * options. The C# and JavaScript proxy entries come from the same keys that PackageFileManager
 * writes. The list overloads load paths one at a time in input order, and the analyze variants
 * also attach whatever IAnalyzeLoader returns for each package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages.Analyzing;
using Volo.Abp.Studio.Packages.Proxy;

namespace Volo.Abp.Studio.Packages;

public class PackageInfoLoader : JsonFileManagerBase, IPackageInfoLoader, ITransientDependency
{
    private readonly IAnalyzeLoader _analyzeLoader;

    public PackageInfoLoader(IAnalyzeLoader analyzeLoader)
    {
        _analyzeLoader = analyzeLoader;
    }

    /// <summary>
    /// Loads a package info from a json file in the disk.
    /// </summary>
    /// <param name="path">The full path of the json file</param>
    public async Task<PackageInfo> LoadAsync([NotNull] string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        var rootJObject = await GetJsonObjectAsync(path);
        return LoadPackageInfo(path, rootJObject);
    }

    /// <summary>
    /// Paths are awaited one by one, so result order matches input order, and the first failing
    /// path throws and ends the whole batch.
    /// </summary>
    public async Task<List<PackageInfo>> LoadAsync(List<string> paths)
    {
        var result = new List<PackageInfo>();

        foreach (var path in paths)
        {
            result.Add(await LoadAsync(path));
        }

        return result;
    }

    /// <summary>
    /// Only Path, Role and NpmDependencies are copied from the loaded PackageInfo into the result,
    /// together with the analyze object.
    /// </summary>
    public async Task<PackageInfoWithAnalyze> LoadWithAnalyzeAsync(string path)
    {
        var packageInfo = await LoadAsync(path);
        var analyze = await _analyzeLoader.TryLoadOrNullAsync(packageInfo);
        var packageInfoWithAnalyze = new PackageInfoWithAnalyze(packageInfo.Path, packageInfo.Role, analyze)
        {
            NpmDependencies = packageInfo.NpmDependencies
        };

        return packageInfoWithAnalyze;
    }

    public async Task<List<PackageInfoWithAnalyze>> LoadWithAnalyzeAsync(List<string> paths)
    {
        var result = new List<PackageInfoWithAnalyze>();

        foreach (var path in paths)
        {
            result.Add(await LoadWithAnalyzeAsync(path));
        }

        return result;
    }

    /// <summary>
    /// Each section is optional, so a file containing only "{}" yields a package with a null role
    /// and empty dependency and proxy lists.
    /// </summary>
    private static PackageInfo LoadPackageInfo(string path, JObject rootJObject)
    {
        var roleProperty = rootJObject.Property("role");

        // If "role" is missing, the role is null; otherwise the value's ToString is stored as the
        // role.
        var packageInfo = new PackageInfo(path, roleProperty?.Value.ToString());
        
        var npmDependenciesProps = rootJObject["npmDependencies"] as JObject;
        if (npmDependenciesProps != null)
        {
            foreach (var packageJsonProperty in npmDependenciesProps.Properties())
            {
                // The version is read from a capitalised "Version" key inside each dependency
                // object, and an empty string is turned into null, so {"x": {"Version": ""}} gives
                // dependency x with no version.
                var version = packageJsonProperty.Value["Version"]?.ToString();
                version = version.IsNullOrEmpty() ? null : version;
                packageInfo.NpmDependencies.Add(new PackageNpmDependencyInfo(packageJsonProperty.Name, version));
            }
        }

        var proxiesObjects = rootJObject["proxies"] as JObject;

        if (proxiesObjects != null)
        {
            var csharpProxyObjects = proxiesObjects["csharp"] as JObject;
            if (csharpProxyObjects != null)
            {
                foreach (var csharpProxyProperty in csharpProxyObjects.Properties())
                {
                    // Missing fields become empty strings and a missing withoutContracts becomes
                    // false. The constructor's argument order (name, url, folder, module,
                    // serviceType) differs from the JSON field order.
                    packageInfo.CsharpProxies.Add(new PackageCsharpProxyRecord(
                        csharpProxyProperty.Value["applicationName"]?.ToString() ?? "",
                        csharpProxyProperty.Value["url"]?.ToString() ?? "",
                        csharpProxyProperty.Value["folder"]?.ToString() ?? "",
                        csharpProxyProperty.Value["module"]?.ToString() ?? "",
                        csharpProxyProperty.Value["serviceType"]?.ToString() ?? "",
                        csharpProxyProperty.Value["withoutContracts"]?.ToObject<bool>() ?? false
                    ));
                }
            }

            var javascriptProxyObjects = proxiesObjects["Javascript"] as JObject;
            if (javascriptProxyObjects != null)
            {
                foreach (var javascriptProxyObject in javascriptProxyObjects.Properties())
                {
                    packageInfo.JavascriptProxies.Add(new PackageJavascriptProxyRecord(
                        javascriptProxyObject.Value["applicationName"]?.ToString() ?? "",
                        javascriptProxyObject.Value["url"]?.ToString() ?? "",
                        javascriptProxyObject.Value["output"]?.ToString() ?? "",
                        javascriptProxyObject.Value["module"]?.ToString() ?? "",
                        javascriptProxyObject.Value["serviceType"]?.ToString() ?? ""
                    ));
                }
            }
        }

        packageInfo.AnalyzingOptions = AnalyzeOptionReadingHelper.GetAnalyzingOptionOrNull(rootJObject, path);

        return packageInfo;
    }

    /// <summary>
    /// The content is parsed in memory, so JObject.Parse throws on malformed JSON. Nothing is
    /// awaited, and path is only stored on the result and passed to the analyzing-option reader.
    /// </summary>
    public async Task<PackageInfo> LoadFromContentAsync(string path, string content)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));
        Check.NotNullOrWhiteSpace(content, nameof(content));

        var rootJObject = JObject.Parse(content);
        return LoadPackageInfo(path, rootJObject);
    }
}
