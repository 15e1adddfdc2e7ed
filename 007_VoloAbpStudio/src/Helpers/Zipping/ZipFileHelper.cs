/*
 * Wraps System.IO.Compression to unpack a byte array into a directory and to zip a directory into
 * a file; both run synchronously and return a completed task.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Helpers.Zipping;

public class ZipFileHelper : IZipFileHelper, ITransientDependency
{
    public Task ExtractAsync(byte[] bytes, string directory)
    {
        var stream = new MemoryStream(bytes);
        var archive = new ZipArchive(stream);
        archive.ExtractToDirectory(directory);

        return Task.CompletedTask;
    }

    public Task ArchiveAsync(string directory, string outputFile)
    {
        ZipFile.CreateFromDirectory(directory, outputFile);
        return Task.CompletedTask;
    }
}
