/*
 * Contract that gets a PackageInfo for a path, with or without analysis.
 */
using System.Threading.Tasks;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages;

public interface IPackageStore
{
    Task<PackageInfo> GetAsync(string path);
    Task<PackageInfoWithAnalyze> GetWithAnalyzeAsync(string path);
}
