/*
 * Describes one created package, with its module path, own path, name, role and folder, as listed
 * in a packagesCreated notification.
 */
using System;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json;
using Volo.Abp.Studio.Notifications;

namespace Volo.Abp.Studio.Packages.Notifications;

[Serializable]
public class CreatedPackageInfo
{
    public string ModulePath { get; set; }
    
    public string Path { get; set; }
    
    public string Name { get; set; }
    
    public string Role { get; set; }
    
    public string Folder { get; set; }
}
