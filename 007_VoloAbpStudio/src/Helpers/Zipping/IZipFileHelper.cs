/*
 * Declares extracting zip bytes into a directory and archiving a directory into a file.
 */
namespace Volo.Abp.Studio.Helpers.Zipping;

public interface IZipFileHelper
{
    Task ExtractAsync(byte[] bytes, string directory);

    Task ArchiveAsync(string directory, string outputFile);
}
