/*
 * Describes a container entry in a run profile, taking its display name from its file path.
 */
using System;
using System.Linq;
using Volo.Abp.Studio.Collections;

namespace Volo.Abp.Studio.RunProfiles;

public class RunnableContainerInfo : DictionaryBasedObject
{
    public RunProfileInfo Profile { get; }
    public string Name { get; }
    public string Path { get; }

    public RunnableContainerInfo(RunProfileInfo profile, string path)
    {
        Profile = Check.NotNull(profile, nameof(profile));
        Path = Check.NotNullOrWhiteSpace(path, nameof(path));
        // Takes the text after the last "/" and then after the last "\", dropping a final ".yml".
        // So "compose/db.yml" gives "db", while "x\\db.yaml" gives "db.yaml".
        Name = path.Split("/").Last().Split("\\").Last().RemovePostFix(".yml");;
    }
}
