/*
 * One run profile: a required path fixed at construction, plus metadata and secrets that start
 * empty and can be replaced.
 */
using Volo.Abp.Studio.MetadataDefinitions;
using Volo.Abp.Studio.Secrets;

namespace Volo.Abp.Studio.Solutions;

public class SolutionRunProfileInfo
{
    public string Path { get; }
    public MetadataInfo Metadata { get; set; }
    public SecretInfo Secrets { get; set; }

    public SolutionRunProfileInfo(string path)
    {
        Path = Check.NotNullOrWhiteSpace(path, nameof(path));
        Secrets = [];
        Metadata = [];
    }
}
