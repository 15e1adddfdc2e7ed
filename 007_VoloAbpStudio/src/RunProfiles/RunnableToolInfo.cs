/*
 * Describes a tool in a run profile: a name and URL, optionally tied to a container or a
 * Kubernetes service and port. The profile, name and URL are checked at construction. The URL and
 * links can still be changed afterwards.
 */
using Volo.Abp.Studio.Collections;

namespace Volo.Abp.Studio.RunProfiles;

public class RunnableToolInfo : DictionaryBasedObject
{
    public RunProfileInfo Profile { get; }
    public string Name { get; }
    public string Url { get; set; }
    public string? RelatedContainer { get; set; }
    public string? RelatedKubernetesService { get; set; }
    public int? RelatedKubernetesServicePort { get; set; }

    public RunnableToolInfo(
        RunProfileInfo profile, 
        string name, 
        string url,
        string? relatedContainer = null,
        string? relatedKubernetesService = null,
        int? relatedKubernetesServicePort = null)
    {
        Profile = Check.NotNull(profile, nameof(profile));
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
        // A null, empty or whitespace URL throws here. Only the public setter can later assign any
        // value.
        Url = Check.NotNullOrWhiteSpace(url, nameof(url));
        RelatedContainer = relatedContainer;
        RelatedKubernetesService = relatedKubernetesService;
        RelatedKubernetesServicePort = relatedKubernetesServicePort;
    }
}
