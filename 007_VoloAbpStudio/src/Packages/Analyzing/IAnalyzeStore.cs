/*
 * Contract that gets a PackageModel for a given PackageInfo.
 */
using System.Threading.Tasks;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Packages.Analyzing;

public interface IAnalyzeStore
{
    Task<PackageModel> GetOrNullAsync(PackageInfo packageInfo);
}
