using System.IO.Abstractions;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.Logging;

namespace Volo.Abp.Studio.Xml;

/// <summary>
/// Reads and writes whole XML files (module store lists, project files) through the file system
/// set by property injection.
/// </summary>
public abstract class XmlFileManagerBase
{
    public IFileSystem FileSystem { get; set; } = null!;

    /// <summary>A missing file gives FileNotFound; a file that does not parse gives IncorrectFileFormat.</summary>
    protected async Task<XmlDocument> GetXmlDocumentAsync(string filePath)
    {
        if (!FileSystem.File.Exists(filePath))
        {
            throw new AbpStudioException("AbpStudio:FileNotFound", logLevel: LogLevel.Information)
                .WithData("0", filePath);
        }

        var content = await FileSystem.File.ReadAllTextAsync(filePath);
        var document = new XmlDocument { PreserveWhitespace = true };
        try
        {
            document.LoadXml(content);
        }
        catch (XmlException ex)
        {
            throw new AbpStudioException("AbpStudio:IncorrectFileFormat", innerException: ex, logLevel: LogLevel.Information)
                .WithData("FilePath", filePath);
        }

        return document;
    }

    /// <summary>Creates the folder when it is missing and replaces the whole file.</summary>
    protected async Task SaveXmlDocumentAsync(string filePath, XmlDocument document)
    {
        var directory = FileSystem.Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !FileSystem.Directory.Exists(directory))
        {
            FileSystem.Directory.CreateDirectory(directory);
        }

        await FileSystem.File.WriteAllTextAsync(filePath, document.OuterXml);
    }
}
