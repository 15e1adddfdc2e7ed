using System.Reflection;

namespace Volo.Abp.Studio.Helpers;

public static class StudioVersionHelper
{
    /// <summary>The version of this library without a pre-release or build suffix, e.g. "1.2.0-rc.1" gives "1.2.0".</summary>
    public static string StudioVersionWithoutReleaseSuffix =>
        (typeof(StudioVersionHelper).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(StudioVersionHelper).Assembly.GetName().Version!.ToString())
        .Split('-', '+')[0];
}
