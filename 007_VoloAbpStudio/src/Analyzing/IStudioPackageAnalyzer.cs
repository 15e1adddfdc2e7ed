/*
 * Declares analysis of a package list; build defaults to false, and version and repository path
 * default to null.
 */
using Volo.Abp.Studio.Package;

namespace Volo.Abp.Studio.Analyzing;

public interface IStudioPackageAnalyzer
{
    Task AnalyzeAsync(List<PackageInfo> packages, bool build = false, string version = null, string studioRepositoryPath = null);
}
