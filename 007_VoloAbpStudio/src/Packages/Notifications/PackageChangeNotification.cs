/*
 * Notification named "packageChange" whose only payload is one Path string.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json;
using Volo.Abp.Studio.Notifications;

namespace Volo.Abp.Studio.Packages.Notifications;

[NotificationName("packageChange")]
public class PackageChangeNotification
{
    public string Path { get; set; }
}
