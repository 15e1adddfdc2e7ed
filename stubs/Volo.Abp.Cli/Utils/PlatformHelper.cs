// Stands in for the command-line host's platform helper (namespace Volo.Abp.Cli.Utils), answering
// from System.Runtime.InteropServices.RuntimeInformation.
using System.Runtime.InteropServices;

namespace Volo.Abp.Cli.Utils;

public enum RuntimePlatform
{
    Windows = 1,
    Linux,
    MacOS,
    FreeBSD
}

public static class PlatformHelper
{
    public static OSPlatform GetOperatingSystem()
    {
        foreach (var platform in new[] { OSPlatform.Windows, OSPlatform.OSX, OSPlatform.Linux, OSPlatform.FreeBSD })
        {
            if (RuntimeInformation.IsOSPlatform(platform))
            {
                return platform;
            }
        }

        throw new PlatformNotSupportedException();
    }

    public static RuntimePlatform GetPlatform()
    {
        var operatingSystem = GetOperatingSystem();
        return operatingSystem == OSPlatform.Windows ? RuntimePlatform.Windows
            : operatingSystem == OSPlatform.OSX ? RuntimePlatform.MacOS
            : operatingSystem == OSPlatform.Linux ? RuntimePlatform.Linux
            : RuntimePlatform.FreeBSD;
    }
}
