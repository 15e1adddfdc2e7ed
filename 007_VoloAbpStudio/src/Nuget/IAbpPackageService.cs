/*
 * Contract that returns a list of AbpNugetPackageInfo entries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.NuGet;

public interface IAbpPackageService
{
    Task<List<AbpNugetPackageInfo>> GetPackageListAsync();
}
