/*
 * Builds package analysis models from JSON, taken either from the analysis file stored beside a
 * package or from a JSON string. Each entry point reads an optional top-level hash and passes the
 * root object to ReadContent. ReadContent turns each entry of the contents array into the model
 * subclass that AnalyzeContentReader resolves from its contentType.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Json;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Analyzing;

public class AnalyzeLoader : JsonFileManagerBase, IAnalyzeLoader, ITransientDependency
{
    private readonly AnalyzeContentReader _analyzeContentReader;

    public AnalyzeLoader(AnalyzeContentReader analyzeContentReader)
    {
        _analyzeContentReader = analyzeContentReader;
    }
    
    public async Task<PackageModel> TryLoadOrNullAsync(PackageInfo packageInfo)
    {
        Check.NotNull(packageInfo, nameof(packageInfo));

        // The analysis file sits next to the package file, so Acme.Core.abppkg becomes
        // Acme.Core.abppkg.analyze.json. A missing file yields null rather than an exception.
        var path = packageInfo.Path.Replace(".abppkg", ".abppkg.analyze.json");
        if (!FileSystem.File.Exists(path))
        {
            return null;
        }
        
        var rootJObject = await GetJsonObjectAsync(path);
        // hash is null when the property is absent.
        var hash = rootJObject.Property("hash")?.Value.ToString();

        var packageModel = new PackageModel(packageInfo.Name, hash)
        {
            Contents = ReadContent(rootJObject)
        };
        
        return packageModel;
    }
    
    public async Task<PackageModel> TryLoadFromContentOrNullAsync(PackageInfo packageInfo, string analyzeContent)
    {
        Check.NotNull(packageInfo, nameof(packageInfo));
        Check.NotNullOrEmpty(analyzeContent, nameof(analyzeContent));

        var rootJObject = JObject.Parse(analyzeContent);
        var hash = rootJObject.Property("hash")?.Value.ToString();

        var packageModel = new PackageModel(packageInfo.Name, hash)
        {
            Contents = ReadContent(rootJObject)
        };
        
        return packageModel;
    }
    
    /// <summary>
    /// Returns only the content list, with no PackageModel and no hash.
    /// </summary>
    public async Task<PackageContentList> TryLoadFromContentOrNullAsync(string analyzeContent)
    {
        Check.NotNullOrEmpty(analyzeContent, nameof(analyzeContent));

        var rootJObject = JObject.Parse(analyzeContent);

        return ReadContent(rootJObject);
    }

    private PackageContentList ReadContent(JObject rootJObject)
    {
        var result = new PackageContentList();
        
        // A missing or non-array contents property produces an empty list, not null.
        var contentsArray = rootJObject["contents"] as JArray;

        if (contentsArray == null)
        {
            return result;
        }
        
        foreach (var contentToken in contentsArray)
        {
            // Entries that are not JSON objects are skipped.
            var contentJObject = contentToken as JObject;

            if (contentJObject == null)
            {
                continue;
            }

            var contentType = contentJObject.Property("contentType")?.Value.ToString();

            var type = _analyzeContentReader.GetContentType(contentType);
            
            // An entry whose contentType has no registered model type is dropped, so unknown
            // content does not fail the whole read.
            if (type == null)
            {
                continue;
            }

            // ToObject deserializes the entry into the resolved subclass, and the cast stores it
            // as the shared base type.
            result.Add((PackageContentAnalyzeModel)contentToken.ToObject(type));
        }
        
        return result;
    }
}
