// Stands in for the command-line host's local reference converter (namespace
// Volo.Abp.Cli.ProjectModification): in every project file under a folder, a PackageReference whose
// package has a project of the same name ("<Name>/<Name>.csproj") in one of the local repository
// folders becomes a ProjectReference to that project.
using System.Xml.Linq;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.ProjectModification;

public class LocalReferenceConverter : ITransientDependency
{
    public async Task ConvertAsync(string directory, List<string> localRepositoryPaths)
    {
        var localProjects = localRepositoryPaths
            .Where(Directory.Exists)
            .SelectMany(p => Directory.GetFiles(p, "*.csproj", SearchOption.AllDirectories))
            .Where(p => Path.GetFileName(Path.GetDirectoryName(p)) == Path.GetFileNameWithoutExtension(p))
            .GroupBy(Path.GetFileNameWithoutExtension)
            .ToDictionary(g => g.Key!, g => g.First());

        foreach (var projectFile in Directory.GetFiles(directory, "*.csproj", SearchOption.AllDirectories))
        {
            var document = XDocument.Load(projectFile, LoadOptions.PreserveWhitespace);
            var changed = false;
            foreach (var packageReference in document.Descendants("PackageReference").ToList())
            {
                var packageName = packageReference.Attribute("Include")?.Value;
                if (packageName == null || !localProjects.TryGetValue(packageName, out var localProject))
                {
                    continue;
                }

                var relativePath = Path.GetRelativePath(Path.GetDirectoryName(projectFile)!, localProject);
                packageReference.ReplaceWith(new XElement("ProjectReference", new XAttribute("Include", relativePath)));
                changed = true;
            }

            if (changed)
            {
                await File.WriteAllTextAsync(projectFile, document.ToString());
            }
        }
    }
}
