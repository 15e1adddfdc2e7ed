// Stands in for the framework's namespace Volo.Abp.VirtualFileSystem: a read-only file provider over the
// embedded files of the loaded modules' assemblies. An embedded resource whose logical name holds a '/'
// (or '\') is the file at that virtual path: LogicalName "Volo/Abp/Studio/TextTemplates/X.tpl" is
// served as "/Volo/Abp/Studio/TextTemplates/X.tpl". Other resources (.resources, dotted names) are left out.
using System.Reflection;
using System.Text;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.VirtualFileSystem;

public interface IVirtualFileProvider : IFileProvider
{
}

public class EmbeddedVirtualFileProvider : IVirtualFileProvider, ISingletonDependency
{
    private readonly Dictionary<string, IFileInfo> _files = new(StringComparer.Ordinal);
    private readonly HashSet<string> _directories = new(StringComparer.Ordinal) { string.Empty };

    /// <summary>
    /// This stub serves the slash-named resources of every module assembly with no setup, whereas
    /// ABP serves an embedded file only once a module has added its assembly to
    /// AbpVirtualFileSystemOptions.FileSets.
    /// </summary>
    public EmbeddedVirtualFileProvider(AbpModuleAssemblies moduleAssemblies)
    {
        foreach (var assembly in moduleAssemblies.Assemblies)
        {
            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                var path = Normalize(resourceName.Replace('\\', '/'));
                if (!resourceName.Contains('/') && !resourceName.Contains('\\') || path.Length == 0)
                {
                    continue;
                }

                // A later module's file replaces an earlier one's at the same path.
                _files[path] = new EmbeddedFile(assembly, resourceName, path.Substring(path.LastIndexOf('/') + 1));
                for (var i = path.IndexOf('/'); i > 0; i = path.IndexOf('/', i + 1))
                {
                    _directories.Add(path.Substring(0, i));
                }
            }
        }
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        var path = Normalize(subpath);
        if (_files.TryGetValue(path, out var file))
        {
            return file;
        }

        return _directories.Contains(path)
            ? new VirtualDirectory(path.Substring(path.LastIndexOf('/') + 1))
            : new NotFoundFileInfo(subpath);
    }

    /// <summary>The files and directories right under the path.</summary>
    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        var path = Normalize(subpath);
        if (!_directories.Contains(path))
        {
            return NotFoundDirectoryContents.Singleton;
        }

        var prefix = path.Length == 0 ? string.Empty : path + "/";
        var entries = new List<IFileInfo>();
        entries.AddRange(_directories
            .Where(d => d.Length > prefix.Length && d.StartsWith(prefix, StringComparison.Ordinal) && d.IndexOf('/', prefix.Length) < 0)
            .OrderBy(d => d, StringComparer.Ordinal)
            .Select(d => new VirtualDirectory(d.Substring(prefix.Length))));
        entries.AddRange(_files
            .Where(f => f.Key.StartsWith(prefix, StringComparison.Ordinal) && f.Key.IndexOf('/', prefix.Length) < 0)
            .OrderBy(f => f.Key, StringComparer.Ordinal)
            .Select(f => f.Value));
        return new VirtualDirectoryContents(entries);
    }

    public IChangeToken Watch(string filter) => NullChangeToken.Singleton;

    /// <summary>"/a//b/" and "a/b" are the same path "a/b".</summary>
    private static string Normalize(string path)
    {
        return string.Join('/', (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries));
    }

    private sealed class EmbeddedFile(Assembly assembly, string resourceName, string name) : IFileInfo
    {
        public bool Exists => true;

        public long Length
        {
            get
            {
                using var stream = CreateReadStream();
                return stream.Length;
            }
        }

        public string PhysicalPath => null;

        public string Name => name;

        public DateTimeOffset LastModified => DateTimeOffset.MinValue;

        public bool IsDirectory => false;

        public Stream CreateReadStream() => assembly.GetManifestResourceStream(resourceName)!;
    }

    private sealed class VirtualDirectory(string name) : IFileInfo
    {
        public bool Exists => true;

        public long Length => -1;

        public string PhysicalPath => null;

        public string Name => name;

        public DateTimeOffset LastModified => DateTimeOffset.MinValue;

        public bool IsDirectory => true;

        public Stream CreateReadStream() => throw new InvalidOperationException("Cannot read a directory: " + name);
    }

    private sealed class VirtualDirectoryContents(List<IFileInfo> entries) : IDirectoryContents
    {
        public bool Exists => true;

        public IEnumerator<IFileInfo> GetEnumerator() => entries.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

public static class AbpFileInfoExtensions
{
    public static async Task<byte[]> ReadBytesAsync(this IFileInfo fileInfo)
    {
        await using var stream = fileInfo.CreateReadStream();
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory);
        return memory.ToArray();
    }

    public static async Task<string> ReadAsStringAsync(this IFileInfo fileInfo)
    {
        await using var stream = fileInfo.CreateReadStream();
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync();
    }
}
