// Part of the stand-in for the maker's NuGet feeds: writes the small .nupkg files that tests and
// tries put in the folder NugetFeedStandIn serves (e.g. Acme.Blog.SourceCode holding a zipped module).
// NuGet.Packaging's PackageBuilder writes the package: the .nuspec and the given files.
using System.Text;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace Stubs.NugetFeed;

public static class NupkgFile
{
    /// <summary>
    /// Writes {folder}/{id}.{version}.nupkg holding the files (package path, e.g. "content/a.zip",
    /// to bytes) and returns its path. Package types (e.g. "DotnetTool") are written to the .nuspec.
    /// </summary>
    public static string Create(string folder, string id, string version, IReadOnlyDictionary<string, byte[]> files, params string[] packageTypes)
    {
        var builder = new PackageBuilder
        {
            Id = id,
            Version = NuGetVersion.Parse(version),
            Description = id,
        };
        builder.Authors.Add("stand-in");
        builder.PackageTypes = packageTypes.Select(x => new PackageType(x, PackageType.EmptyVersion)).ToList();
        foreach (var (target, bytes) in files)
        {
            builder.Files.Add(new PhysicalPackageFile(new MemoryStream(bytes)) { TargetPath = target });
        }

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{id}.{builder.Version.ToNormalizedString()}.nupkg");
        using (var stream = File.Create(path))
        {
            builder.Save(stream);
        }

        return path;
    }

    /// <summary>The same, with text files (written as UTF-8).</summary>
    public static string Create(string folder, string id, string version, IReadOnlyDictionary<string, string> files, params string[] packageTypes) =>
        Create(folder, id, version, files.ToDictionary(x => x.Key, x => Encoding.UTF8.GetBytes(x.Value)), packageTypes);
}
