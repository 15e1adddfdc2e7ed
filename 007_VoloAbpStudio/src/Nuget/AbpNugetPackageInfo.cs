namespace Volo.Abp.Studio.NuGet;

/// <summary>
/// An entry of the package list that IAbpPackageService returns; no file reads a member of it.
/// </summary>
public class AbpNugetPackageInfo
{
}
