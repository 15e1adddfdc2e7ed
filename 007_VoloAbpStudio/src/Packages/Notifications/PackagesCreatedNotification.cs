/*
 * Operation notification named "packagesCreated" that carries a list of CreatedPackageInfo
 * entries, one for each created package.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json;
using Volo.Abp.Studio.Notifications;

namespace Volo.Abp.Studio.Packages.Notifications;

[NotificationName("packagesCreated")]
[Serializable]
public class PackagesCreatedNotification : OperationNotification
{
    public List<CreatedPackageInfo> Packages { get; set; }
}
