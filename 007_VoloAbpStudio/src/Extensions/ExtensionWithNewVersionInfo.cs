/*
 * Result row giving an extension's name, installed version and newer available version.
 */
namespace Volo.Abp.Studio.Extensions;
public class ExtensionWithNewVersionInfo
{
    public string Name { get; set; }
    public string InstalledVersion { get; set; }
    public string LatestVersion { get; set; }
}
