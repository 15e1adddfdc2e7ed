/*
 * Holds one run profile's identity and the empty collections of applications, containers, tools,
 * folders and tasks that a loader fills in after construction.
 */
namespace Volo.Abp.Studio.RunProfiles;

public class RunProfileInfo
{
    public string Path { get; }

    public string Name { get; }

    public RunnableApplicationInfoDictionary Applications { get; }

    public RunnableContainerInfoDictionary Containers { get; }

    public RunnableToolInfoDictionary Tools { get; }

    public RunProfileFolderInfo Folders { get; }

    public RunnableTaskInfoDictionary Tasks { get; }

    /// <summary>
    /// Name comes from the path, so renaming the file changes it; a blank path throws before
    /// anything is created.
    /// </summary>
    public RunProfileInfo(string path)
    {
        Path = Check.NotNullOrWhiteSpace(path, nameof(path));

        Name = RunProfileHelper.GetNameFromPath(path);
        Applications = new RunnableApplicationInfoDictionary();
        Containers = new RunnableContainerInfoDictionary();
        Tools = new RunnableToolInfoDictionary();
        Folders = new RunProfileFolderInfo();
        Tasks = new RunnableTaskInfoDictionary();
    }
}
