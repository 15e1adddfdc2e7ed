/*
 * Models a tree of solution folders, in which each node maps child names to nested nodes and can
 * be built from a path of names.
 */
using System.Linq;

namespace Volo.Abp.Studio.Solutions;

public class SolutionFolderInfo
{
    public SolutionFolderDictionary Items { get; }

    public SolutionFolderInfo()
    {
        Items = [];
    }

    public static SolutionFolderInfo CreateWithSubfolders(string[] folderNames)
    {
        var folderInfo = new SolutionFolderInfo();
        // The first name stands for the node being created and is never added. For [a, b, c] the
        // result holds b, b holds c, and c is empty; zero or one name yields an empty node.
        if (folderNames.Length > 1) {
            folderInfo.Items.Add(folderNames[1], CreateWithSubfolders(folderNames.Skip(1).ToArray()));
        }

        return folderInfo;
    }
}
