/*
 * Maps folder names to child folder nodes, one tree level each.
 */
namespace Volo.Abp.Studio.RunProfiles;

public class RunProfileFolderDictionary : Dictionary<string, RunProfileFolderInfo>;
