/*
 * Keeps named groups of host records in the system hosts file. Each group sits between a "# Begin:
 * ABP Studio, " marker line and a "# End: ABP Studio, " marker line, and both markers end with the
 * group's namespace. An add first strips any block with that namespace and then appends a new
 * block at the end of the file. Removal rewrites the whole file without the marked lines, and
 * remove-all finds namespaces by scanning for start markers. Every read and write goes through
 * FileSystem against the path from GetHostsFilePath.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Kubernetes.Tuneling;

public class HostsFileManager : ITransientDependency
{
    private const string NameSpaceStartLinePrefix = "# Begin: ABP Studio, ";
    private const string NameSpaceEndLinePrefix = "# End: ABP Studio, ";

    /// <summary>
    /// All file access uses this abstraction, so it must be set before any method that touches the
    /// file is called.
    /// </summary>
    public IFileSystem FileSystem { get; set; }

    public async Task AddRecordsToHostsFileAsync(string[] records, string nameSpace)
    {
        // Removing first keeps repeated adds for one namespace from stacking duplicate blocks.
        await RemoveRecordsFromHostsFileInternalAsync(nameSpace);

        var lines = new System.Text.StringBuilder();
        foreach (var record in records)
        {
            // Each record is trimmed and put on its own line, and the last line break is cut below
            // so the end marker follows directly.
            lines.AppendLine($"{record.Trim()}");
        }

        var filePath = GetHostsFilePath();

        var hostsFileContent = await FileSystem.File.ReadAllTextAsync(filePath);
        var newContent = hostsFileContent + System.Environment.NewLine +
                         GetNamespaceStartLine(nameSpace) + System.Environment.NewLine +
                         lines.ToString().TrimEnd() + System.Environment.NewLine +
                         GetNamespaceEndLine(nameSpace);
        await FileSystem.File.WriteAllTextAsync(filePath, newContent);
    }

    public Task AddRecordsToHostsFileAsync(List<HostsFileRecord> records, string nameSpace)
    {
        // A record with a null Name yields "ip " here, and the trim above reduces it to just the
        // address.
        return AddRecordsToHostsFileAsync(records.Select(r => r.Ip + " " + r.Name).ToArray(), nameSpace);
    }

    /// <summary>The address of the first record that names the host, or null.</summary>
    public async Task<string?> FindIpAsync(string hostName)
    {
        var lines = await FileSystem.File.ReadAllLinesAsync(GetHostsFilePath());
        return lines.Select(l => l.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(r => r.Length > 1 && !r[0].StartsWith('#') && r.Skip(1).Contains(hostName))?[0];
    }

    public async Task RemoveRecordsFromHostsFileAsync(string nameSpace)
    {
        await RemoveRecordsFromHostsFileInternalAsync(nameSpace);
    }

    public async Task RemoveAllRecordsFromHostsFileAsync()
    {
        var hostNameSpaces = await FindNamespacesInHostsFile();
        foreach (var hostNameSpace in hostNameSpaces)
        {
            await RemoveRecordsFromHostsFileInternalAsync(hostNameSpace);
        }
    }

    private async Task<List<string>> FindNamespacesInHostsFile()
    {
        var hostsFileContent = await FileSystem.File.ReadAllTextAsync(GetHostsFilePath());
        var lines = hostsFileContent.Split(new[] { System.Environment.NewLine, "\n" },
            System.StringSplitOptions.None);

        // The namespace is the rest of a marker line after the start prefix.
        return lines.Where(l => l.StartsWith(NameSpaceStartLinePrefix))
            .Select(l => l.Replace(NameSpaceStartLinePrefix, ""))
            .ToList();
    }

    private async Task RemoveRecordsFromHostsFileInternalAsync(string nameSpace)
    {
        var filePath = GetHostsFilePath();

        var lines = (await FileSystem.File.ReadAllTextAsync(filePath)).Split(new[]
            {
                System.Environment.NewLine,
                "\n"
            },
            System.StringSplitOptions.None);

        var result = new List<string>();
        var ignoreLines = false;

        foreach (var line in lines)
        {
            // Markers must match exactly, so a marker with trailing spaces is kept. Both markers
            // and every line between them are dropped, and if no end marker follows, everything
            // after the start marker is dropped.
            if (line == GetNamespaceStartLine(nameSpace))
            {
                ignoreLines = true;
            }
            else if (line == GetNamespaceEndLine(nameSpace))
            {
                ignoreLines = false;
            }
            else if (!ignoreLines)
            {
                result.Add(line);
            }
        }

        // Lines are rejoined with the platform line break, even if the file used "\n".
        await FileSystem.File.WriteAllTextAsync(filePath, result.JoinAsString(System.Environment.NewLine));
    }

    private string GetNamespaceStartLine(string nameSpace)
    {
        return $"{NameSpaceStartLinePrefix}{nameSpace}";
    }

    private string GetNamespaceEndLine(string nameSpace)
    {
        return $"{NameSpaceEndLinePrefix}{nameSpace}";
    }

    public string GetHostsFilePath()
    {
        // Setting ABP_STUDIO_HOSTS_FILE points the records at another file (tests and tries use a temp one).
        if (!System.Environment.GetEnvironmentVariable("ABP_STUDIO_HOSTS_FILE").IsNullOrWhiteSpace())
        {
            return System.Environment.GetEnvironmentVariable("ABP_STUDIO_HOSTS_FILE")!;
        }

        // Without the override, macOS and Linux use fixed paths, and any other platform gets the
        // Windows hosts path under the system folder.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return "/private/etc/hosts";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "/etc/hosts";
        }

        return FileSystem.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), @"drivers\etc\hosts");
    }
}
