/*
 * Contract for loading PackageInfo, with or without analysis, from one path or a list of paths, or
 * from supplied content for a path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages;

public interface IPackageInfoLoader
{
    Task<PackageInfo> LoadAsync(string path);
    
    Task<List<PackageInfo>> LoadAsync(List<string> paths);
    
    Task<PackageInfoWithAnalyze> LoadWithAnalyzeAsync(string path);
    
    Task<List<PackageInfoWithAnalyze>> LoadWithAnalyzeAsync(List<string> paths);

    /// <summary>
    /// Builds a PackageInfo from the given content string, with the path passed alongside it.
    /// </summary>
    Task<PackageInfo> LoadFromContentAsync(
        string path,
        string content);
}
