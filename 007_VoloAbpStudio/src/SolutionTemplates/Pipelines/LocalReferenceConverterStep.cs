/*
 * Rewrites the solution's .csproj files so that NuGet package references become project references
 * into local ABP repository checkouts. It does this only when the template config asks for local
 * references. ExecuteAsync passes each project file to ConvertToLocalReferences, which parses the
 * file as XML and asks GetLocalReferencePathOrNull for a matching project in the framework,
 * commercial and studio repositories, in that order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class LocalReferenceConverterStep : SolutionBuildPipelineStep
{
    /// <summary>
    /// Maps a repository root to every .csproj path beneath it, so each tree is scanned only once
    /// per step instance.
    /// </summary>
    private readonly Dictionary<string, List<string>> _repositoryCsProjFiles = new();
    
    public override Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        var templateConfig = context.TemplateConfig as ITemplateConfigWithLocalReferenceOption;
        
        // Configs without the local-reference option are skipped and leave every file untouched.
        if (templateConfig == null ||!templateConfig.UseLocalReferences)
        {
            return Task.CompletedTask;
        }
        
        foreach (var file in context.Files.Where(f => f.Name.EndsWith(".csproj")))
        {
            ConvertToLocalReferences(file, templateConfig);
        }
        
        return Task.CompletedTask;
    }

    private void ConvertToLocalReferences(FileEntry file, ITemplateConfigWithLocalReferenceOption templateConfig)
    {
        var doc = new XmlDocument()
        {
            PreserveWhitespace = true
        };

        using (var input = StreamHelper.GenerateStreamFromString(file.Content))
        {
            doc.Load(input);

            var packageNodes = doc.SelectNodes("/Project/ItemGroup/PackageReference");

            if (packageNodes == null || packageNodes.Count < 1)
            {
                // Files with no package references return before SetContent, so their content is
                // not rewritten.
                return;
            }

            // The nodes are copied to a list, so the loop does not depend on the document it
            // edits.
            foreach (XmlElement packageNode in packageNodes.Cast<XmlElement>().ToList())
            {
                var packageName = packageNode.Attributes["Include"].Value;
                
                // The first repository with a match wins, and a package found in none stays a
                // PackageReference.
                var localPath = GetLocalReferencePathOrNull(packageName, templateConfig.LocalAbpFrameworkRepositoryPath) 
                                ?? GetLocalReferencePathOrNull(packageName, templateConfig.LocalAbpCommercialRepositoryPath)
                                ?? GetLocalReferencePathOrNull(packageName, templateConfig.LocalAbpStudioRepositoryPath);
                
                if (localPath != null)
                {
                    var new_node = doc.CreateElement("ProjectReference");
                    var attr = doc.CreateAttribute("Include");
                    attr.Value = localPath;
                    new_node.Attributes.Append(attr);
                    // The new element carries only Include, so attributes such as Version on the
                    // old element are dropped.
                    packageNode.ParentNode.ReplaceChild(new_node, packageNode);
                }
            }
        }

        file.SetContent(doc.OuterXml);
    }

    private string GetLocalReferencePathOrNull(string name, string searchPath)
    {
        if (searchPath == null)
        {
            return null;
        }
        
        var csProjFiles = _repositoryCsProjFiles.GetOrAdd(searchPath, () =>
        {
            return Directory.GetFiles(searchPath, "*.csproj", SearchOption.AllDirectories)
                .ToList();
        });

        // A match needs both the folder and the file to be named after the package. For example,
        // Volo.Abp.Core matches .../Volo.Abp.Core/Volo.Abp.Core.csproj but not
        // .../src/Volo.Abp.Core.csproj.
        return csProjFiles.FirstOrDefault(x =>
            Path.GetFileName(Path.GetDirectoryName(x)) == name && Path.GetFileName(x) == name + ".csproj");
    }
}
