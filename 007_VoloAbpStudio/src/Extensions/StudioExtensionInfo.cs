/*
 * Extension entry kept as a dictionary of properties. Name and Type read and write that dictionary
 * and are left out of JSON.
 */
using Newtonsoft.Json;
using Volo.Abp.Studio.Collections;

namespace Volo.Abp.Studio.Extensions;

public class StudioExtensionInfo : DictionaryBasedObject
{
    [JsonIgnore]
    public string Name
    {
        get => this.GetPropertyOrException(nameof(Name));
        set => this.SetProperty(nameof(Name), value);
    }

    [JsonIgnore]
    public StudioExtensionSourceType Type
    {
        // A missing Type reads as NuGet.
        get => this.GetPropertyOrDefault(nameof(Type), StudioExtensionSourceType.NuGet);
        set => this.SetProperty(nameof(Type), value);
    }
}
