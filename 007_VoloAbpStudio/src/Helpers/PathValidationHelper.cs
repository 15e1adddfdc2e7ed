using System.Linq;

namespace Volo.Abp.Studio.Helpers;

public static class PathValidationHelper
{
    private static readonly char[] InvalidFolderNameChars = { '<', '>', ':', '"', '\\', '|', '?', '*' };

    /// <summary>
    /// A folder name, or a '/'-separated folder path, that is not blank and has no part that is "."
    /// or ".." or holds a character that a file name can't hold on any platform.
    /// </summary>
    public static bool IsValidFolderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        return name.Split('/').All(part =>
            part != "." && part != ".." &&
            part.IndexOfAny(InvalidFolderNameChars) < 0 &&
            !part.Any(char.IsControl));
    }
}
