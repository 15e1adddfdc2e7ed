/*
 * Maps keys to container entries and adds an optional service name.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.RunProfiles;

public class RunnableContainerInfoDictionary : Dictionary<string, RunnableContainerInfo>
{
    public string? ServiceName { get; set; }
}
