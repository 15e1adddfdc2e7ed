/*
 * Base for classes that read and write JSON files through the IFileSystem abstraction.
 * GetJsonObjectAsync raises FileNotFound for a missing file and wraps any read or parse failure as
 * IncorrectFileFormat. SaveJsonObjectAsync creates the parent directory if needed and writes
 * indented JSON. Both settable properties must be assigned before any call, and every read and
 * write uses the provider's current cancellation token.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.Threading;

namespace Volo.Abp.Studio.Json;

public abstract class JsonFileManagerBase
{
    public IFileSystem FileSystem { get; set; }

    public ICancellationTokenProvider CancellationTokenProvider { get; set; }

    protected async Task<JObject> GetJsonObjectAsync(string filePath)
    {
        if (!FileSystem.File.Exists(filePath))
        {
            throw new AbpStudioException("AbpStudio:FileNotFound", logLevel: LogLevel.Information)
                .WithData("0", filePath);
        }
        try
        {
            var content = await GetFileContentAsync(filePath);
            // A file whose top-level value is not an object, such as an array, fails here and is
            // reported as IncorrectFileFormat.
            return JObject.Parse(content);
        }
        catch (Exception ex)
        {
            throw new AbpStudioException("AbpStudio:IncorrectFileFormat", innerException: ex, logLevel: LogLevel.Information)
                .WithData("FilePath", filePath);
        }
    }

    protected async Task SaveJsonObjectAsync(string filePath, JObject jObject)
    {
        var directory = FileSystem.Path.GetDirectoryName(filePath);

        // Without this, writing into a directory that does not exist yet would fail.
        if (!FileSystem.Directory.Exists(directory))
        {
            FileSystem.Directory.CreateDirectory(FileSystem.Path.GetDirectoryName(filePath));
        }

        await SaveFileContentAsync(filePath, jObject.ToString(Formatting.Indented));
    }

    protected async Task<string> GetFileContentAsync(string filePath)
    {
        return await FileSystem.File.ReadAllTextAsync(filePath, CancellationTokenProvider.Token);
    }

    protected async Task SaveFileContentAsync(string filePath, string content)
    {
        await FileSystem.File.WriteAllTextAsync(filePath, content, CancellationTokenProvider.Token);
    }
}
