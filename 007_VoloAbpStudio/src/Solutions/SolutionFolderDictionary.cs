/*
 * Maps string keys to SolutionFolderInfo values and adds no members of its own.
 */
namespace Volo.Abp.Studio.Solutions;

public class SolutionFolderDictionary : Dictionary<string, SolutionFolderInfo>
{
}
