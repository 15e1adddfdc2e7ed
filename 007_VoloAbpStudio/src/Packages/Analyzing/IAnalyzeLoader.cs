/*
 * Contract for loading a PackageModel for a PackageInfo, either from the package alone or from
 * given analyze content, plus parsing content alone into a PackageContentList.
 */
using System.Threading.Tasks;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Analyzing;

public interface IAnalyzeLoader
{
    Task<PackageModel> TryLoadOrNullAsync(PackageInfo packageInfo);
    Task<PackageModel> TryLoadFromContentOrNullAsync(PackageInfo packageInfo, string analyzeContent);
    Task<PackageContentList> TryLoadFromContentOrNullAsync(string analyzeContent);
}
