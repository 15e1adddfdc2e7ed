/*
 * Represents one node of a run profile's folder tree: execution settings plus a name-keyed
 * dictionary of child nodes created empty.
 */
namespace Volo.Abp.Studio.RunProfiles;

public class RunProfileFolderInfo
{
    public RunnableApplicationExecutionInfo ExecutionInfo { get; set; }

    public RunProfileFolderDictionary Items { get; }

    public RunProfileFolderInfo()
    {
        Items = new RunProfileFolderDictionary();
    }

    /// <summary>
    /// Builds nested nodes from a split path: ["a","b","c"] yields a node holding "b", which holds
    /// "c"; the first name is never a key, and each node gets DefaultBatchStartState Start.
    /// </summary>
    public static RunProfileFolderInfo CreateWithSubfolders(
        string[] folderNames)
    {
        var runProfileFolderInfo = new RunProfileFolderInfo
        {
            ExecutionInfo = new RunnableApplicationExecutionInfo
            {
                DefaultBatchStartState = RunnableApplicationBatchStartState.Start
            }
        };

        if (folderNames.Length > 1)
        {
            runProfileFolderInfo.Items.Add(
                folderNames[1],
                CreateWithSubfolders(
                    folderNames
                        .Skip(1)
                        .ToArray()
                )
            );
        }

        return runProfileFolderInfo;
    }
}
