/*
 * Holds the in-memory model of one solution file: its id, path, a name taken from the path,
 * template and version data, and sections for folders, modules, run profiles, Kubernetes profiles,
 * Helm charts, commands, options, metadata and secrets. The constructor creates every section
 * empty so that a loader can fill them in afterwards without null checks.
 */
using System.Collections.Generic;
using Volo.Abp.Studio.Kubernetes.Helm;
using Volo.Abp.Studio.Kubernetes.Profiles;
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.Secrets;
using Volo.Abp.Studio.Solutions.Commands;

namespace Volo.Abp.Studio.Solutions;

public class SolutionInfo
{
    public string Id { get; set; }

    public string Path { get; }

    public string Name { get; }

    public string Template { get; }

    public SolutionVersionInfo VersionInfo { get; }

    public SolutionCreationInfo CreationInfo { get; }

    public SolutionFolderInfo Folders { get; }

    public SolutionModuleDictionary Modules { get; }

    public SolutionRunProfileDictionary RunProfiles { get; }

    /// <summary>
    /// Set after construction, from the defaultRunProfile value in the file, when one is present.
    /// </summary>
    public string DefaultRunProfile { get; set; }

    public List<KubernetesProfileInfo> KubernetesProfiles { get; }

    public SolutionHelmInfo HelmInfo { get; }

    public List<SolutionCommandInfo> Commands { get; }

    public SolutionOptionsInfo Options { get; }

    public MetadataInfo Metadata { get; set; }
    
    /// <summary>
    /// Settable so the loader can replace the empty default with the secrets loaded for this
    /// solution's Id.
    /// </summary>
    public SolutionSecretsInfo Secrets { get; set; }

    public SolutionInfo(
        string id,
        string path,
        string template = null,
        SolutionVersionInfo versionInfo = null,
        SolutionCreationInfo creationInfo = null)
    {
        Id = id;
        Path = path;
        Template = template;
        VersionInfo = versionInfo;
        CreationInfo = creationInfo;
        // Derived rather than passed in. GetNameFromPath throws on a null or whitespace path, so
        // the constructor throws too.
        Name = SolutionHelper.GetNameFromPath(path);
        Folders = new SolutionFolderInfo();
        Modules = [];
        RunProfiles = [];
        KubernetesProfiles = [];
        HelmInfo = new SolutionHelmInfo();
        Commands = [];
        Options = new SolutionOptionsInfo();
        Metadata = new MetadataInfo();
        Secrets = new SolutionSecretsInfo();
    }
}
