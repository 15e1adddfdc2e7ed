/*
 * Carries one settable name, given at construction, for a database context.
 */
namespace Volo.Abp.Studio.Packages;

public class PackageDbContextInfo
{
    public string Name { get; set; }

    public PackageDbContextInfo(string name)
    {
        Name = name;
    }
}
