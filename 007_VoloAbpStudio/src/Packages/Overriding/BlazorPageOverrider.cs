/*
 * Copies a Razor component out of a module's packaged source code into a target Blazor project as
 * an overridable subclass. OverrideAsync loads the module's source zip through PageOverriderBase
 * and locates the component's .razor file and the package's _imports.razor. It then writes a
 * "My"-prefixed copy into the folder that CalculateTargetPath maps the original to.
 * EnhanceContentWithOverrideCodes rewrites the markup so the copy inherits the original type.
 * OverrideRazorCsFileAsync renders, from a template, a code-behind class that derives from the
 * original. The code-behind is written before the markup, and both land in the same folder.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Nuget;
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Packages.Overriding;

public class BlazorPageOverrider : PageOverriderBase, IBlazorPageOverrider, ITransientDependency
{
    private readonly ITemplateRenderer _templateRenderer;

    public BlazorPageOverrider(INugetSourceCodeStore nugetSourceCodeStore, ITemplateRenderer templateRenderer) : base(nugetSourceCodeStore)
    {
        _templateRenderer = templateRenderer;
    }
    
    public async Task OverrideAsync(
        [NotNull] string targetProjectPath,
        [NotNull] string referenceModuleName, // (Volo.Account, Volo.Blogging)
        [NotNull] string referenceModuleVersion, // (9.1.0, 3.4.1)
        [NotNull] string referencePackageName, // (Volo.Account.Blazor, Volo.Blogging.Blazor)
        [NotNull] string componentNameWithNamespace, // (Volo.Account.Blazor.Components.AbpRegisterModal, Volo.Blogging.Blazor.Pages.Blogging.BlogPostComponent)
        [NotNull] BlazorPageOverrideOptions options)
    {
        Check.NotNull(targetProjectPath, nameof(targetProjectPath));
        Check.NotNull(referenceModuleName, nameof(referenceModuleName));
        Check.NotNull(referenceModuleVersion, nameof(referenceModuleVersion));
        Check.NotNull(referencePackageName, nameof(referencePackageName));
        Check.NotNull(componentNameWithNamespace, nameof(componentNameWithNamespace));
        Check.NotNull(options, nameof(options));
        
        // Every entry of the module's source zip, each name starting with '/'; both lookups below
        // search this list.
        var fileEntries = await GetEntriesFromSourceCodeAsync(referenceModuleName, referenceModuleVersion);
        var razorFile = await FindRazorFileAsync(fileEntries, referencePackageName, componentNameWithNamespace);
        var importsFile = await FindImportsFileAsync(fileEntries, referencePackageName);
        
        // Only the component file is required; a missing _imports.razor just means no @using lines
        // are copied.
        if (razorFile == null)
        {
           throw new AbpStudioException("AbpStudio:FileNotFoundInSourceCode").WithData("Name", componentNameWithNamespace);
        }
        
        // For "/Volo.Blogging.Blazor/Pages/Blogging/BlogPostComponent.razor" this gives
        // "MyBlogPostComponent.razor", placed in "<project folder>/Pages/Blogging".
        var componentName = "My" + razorFile.Name.Split('/').Last();
        var componentPath = Path.Combine(Path.GetDirectoryName(CalculateTargetPath(targetProjectPath, razorFile))!, componentName);

        if (!Directory.Exists(Path.GetDirectoryName(componentPath)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(componentPath)!);
        }

        var content = razorFile.Content;
        
        content = await EnhanceContentWithOverrideCodes(componentNameWithNamespace, content, importsFile);

        // The code-behind path is built from componentPath, so it becomes
        // MyBlogPostComponent.razor.cs beside the markup.
        await OverrideRazorCsFileAsync(targetProjectPath, fileEntries, componentNameWithNamespace, razorFile, componentPath);

        // Any U+FEFF byte order mark characters carried in from the original text are stripped
        // before writing.
        await File.WriteAllTextAsync(componentPath, content.Trim().Replace("\uFEFF", ""));
    }

    /// <summary>
    /// Builds the template model for the code-behind: class "My"+type in the namespace implied by
    /// its folder, deriving from the original type, with the original constructor's parameter list
    /// and argument names.
    /// </summary>
    private async Task OverrideRazorCsFileAsync(string targetProjectPath, FileEntryList fileEntries, string componentNameWithNamespace, FileEntry razorFile, string componentPath)
    {
       var typeName = componentNameWithNamespace.Split(".").Last();

       // Everything before the last dot: "Volo.Blogging.Blazor.Pages.Blogging.BlogPostComponent"
       // gives "Volo.Blogging.Blazor.Pages.Blogging".
       var namespaceParentPath = componentNameWithNamespace.Split(".").Reverse().Skip(1).Reverse().JoinAsString(".");

       // The target path names an .abppkg file; its name minus that suffix is the project folder
       // where the namespace walk below stops.
       var targetProjectName = Path.GetFileName(targetProjectPath).RemovePostFix(".abppkg");
 
       var constructorParameters =string.Empty;
       
       var constructorValues = string.Empty;
       
       var nameSpaces = string.Empty;

       // Without an original code-behind, the constructor lists and usings stay empty strings.
       var csFile = fileEntries.FirstOrDefault(x => x.Name.Equals(razorFile.Name + ".cs", StringComparison.OrdinalIgnoreCase));

       if (csFile != null)
       {
          // Takes the first "public TypeName(...)" text; the greedy .* runs to the last ')' on
          // that same line.
          var ctorStr = Regex.Match(csFile.Content, "public\\s*"+ typeName + "\\S*\\(.*\\)").ToString();
          
          constructorParameters = ctorStr.IsNullOrWhiteSpace() ? "": Regex.Match(ctorStr, "\\(.*\\)").ToString().RemovePreFix("(").RemovePostFix(")").Trim();
          
          // Second word of each parameter: "IBlogAppService blogService, IAuthorizationService
          // auth" gives the argument names "blogService,auth".
          constructorValues = constructorParameters.IsNullOrWhiteSpace() ? "": constructorParameters.Split(",").Select(x => x.Split(" ",StringSplitOptions.RemoveEmptyEntries)[1]).JoinAsString(",");

          // All using directives of the original file, one per line, so the generated class can
          // see the same types.
          nameSpaces = Regex.Matches(csFile.Content, @"using\s\s*.*\S*;").Select(x => x.ToString()).JoinAsString(Environment.NewLine);
       }

       var actualNamespaceParentPath = string.Empty;

       // Climbs from the new file's folder toward the root, prepending each folder name;
       // "<root>/Acme.Blazor/Pages/Blogging" with project Acme.Blazor yields
       // "Acme.Blazor.Pages.Blogging".
       var currentPath = Path.GetDirectoryName(componentPath);
       
       while (currentPath != null)
       {
          var folderName = Path.GetFileName(currentPath);
          actualNamespaceParentPath = actualNamespaceParentPath == string.Empty ? folderName :  folderName + "." + actualNamespaceParentPath;

          // The project folder itself is included before stopping; if no folder matches, the loop
          // goes on until GetDirectoryName returns null.
          if (folderName == targetProjectName)
          {
             break;
          }

          currentPath = Path.GetDirectoryName(currentPath);
       }
       
       var razorCsFileModel = new
       {
          ClassName = "My" + typeName,
          Namespace = actualNamespaceParentPath,
          BaseClassName = typeName,
          BaseClassNamespace = namespaceParentPath,
          ConstructorParameters = constructorParameters,
          ConstructorValues = constructorValues,
          Namespaces = nameSpaces
       };

       // The rendered template text becomes the whole code-behind file.
       var result = await _templateRenderer.RenderAsync("BlazorComponent.csproj", razorCsFileModel);

       await File.WriteAllTextAsync(componentPath + ".cs", result);
    }

    private async Task<string> EnhanceContentWithOverrideCodes(string componentNameWithNamespace, string content, FileEntry? importsFile)
    {
        var typeName = componentNameWithNamespace.Split(".").Last();

        var namespaceParentPath = componentNameWithNamespace.Split(".").Reverse().Skip(1).Reverse().JoinAsString(".");
        
        // Removes @page "..." directives so the copy declares no route of its own.
        content = Regex.Replace(content, "@page\\s*\".*\"", "").TrimStart();
        
        // If importsFile is null the ?. chain yields null, which concatenates as empty and leaves
        // a leading newline that the later TrimStart removes.
        content = (importsFile?.Content.Split(Environment.NewLine)
                .Select(x => x.Trim())
                .Where(x => x.StartsWith("@using"))
                .JoinAsString(Environment.NewLine) + Environment.NewLine + content);
        
        if (!namespaceParentPath.IsNullOrWhiteSpace())
        {
           // The original namespace is imported so the bare typeName in the @inherits directive
           // resolves.
           content = "@using " + namespaceParentPath + Environment.NewLine + content;
        }

        var lines = content.TrimStart().SplitToLines();
        // Unindented @inherits lines are blanked so only the directive added next remains; the
        // result starts "@inherits BlogPostComponent", then "@using
        // Volo.Blogging.Blazor.Pages.Blogging", the imports' usings and the body.
        content = lines.Select(x => x.StartsWith("@inherits") ? "": x).JoinAsString(Environment.NewLine);
        content = "@inherits " + typeName + Environment.NewLine + content;

        return content.TrimStart();
    }

    private async Task<FileEntry?> FindRazorFileAsync(FileEntryList fileEntries, string referencePackageName, string componentNameWithNamespace) //Pages.Account.AbpRegisterModal
    {
        var componentName = componentNameWithNamespace.Split(".").Last();

        // First file under the package whose path ends in "/BlogPostComponent.razor"; the match is
        // case-sensitive and uses only the last segment of the full name.
        return fileEntries.FirstOrDefault(x => !x.IsDirectory && x.Name.Contains(referencePackageName) && x.Name.EndsWith("/" + componentName + ".razor"));
    }
    
    private async Task<FileEntry?> FindImportsFileAsync(FileEntryList fileEntries, string referencePackageName)
    {
        // Case-insensitive, so "_Imports.razor" matches too; the first such entry under the
        // package wins.
        return fileEntries.FirstOrDefault(x => !x.IsDirectory && x.Name.Contains(referencePackageName) && x.Name.EndsWith("/_imports.razor", StringComparison.OrdinalIgnoreCase));
    }
}
