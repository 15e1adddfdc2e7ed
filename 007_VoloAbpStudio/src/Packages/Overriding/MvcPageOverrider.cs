/*
 * Copies a Razor Pages page from a module's packaged source code into a target MVC project,
 * keeping its relative path from "/Pages/" on. OverrideAsync finds the page model .cshtml.cs by
 * its namespace and class name, takes the .cshtml beside it, and writes that markup into the
 * project. Options can add the sibling .js, .css and .scss files. They can also add a generated
 * subclass of the page model, and the markup's @model directive is then rewritten to name that
 * subclass. Source entries and target paths come from PageOverriderBase.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.FileProviders;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Nuget;
using Volo.Abp.TextTemplating;

namespace Volo.Abp.Studio.Packages.Overriding;

public class MvcPageOverrider : PageOverriderBase, IMvcPageOverrider, ITransientDependency
{
    private readonly INugetSourceCodeStore _nugetSourceCodeStore;
    private readonly ITemplateRenderer _templateRenderer;

    public MvcPageOverrider(INugetSourceCodeStore nugetSourceCodeStore, ITemplateRenderer templateRenderer) : base(nugetSourceCodeStore)
    {
        _nugetSourceCodeStore = nugetSourceCodeStore;
        _templateRenderer = templateRenderer;
    }
    
    public async Task OverrideAsync(
        [NotNull] string targetProjectPath,  //  (...Web or ...Mvc)
        [NotNull] string referenceModuleName, // (Volo.Account, Volo.Blogging)
        [NotNull] string referenceModuleVersion, // (9.1.0, 3.4.1)
        [NotNull] string referencePackageName, // (Volo.Account.Web.Public, Volo.Blog.Admin.Web)
        [NotNull] string componentNameWithNamespace, // (Volo.Account.Public.Web.Pages.Account.RegisterModal, Volo.Blogging.Admin.Pages.BlogModal)
        [NotNull] MvcPageOverrideOptions options)
    {
        Check.NotNull(targetProjectPath, nameof(targetProjectPath));
        Check.NotNull(referenceModuleName, nameof(referenceModuleName));
        Check.NotNull(referenceModuleVersion, nameof(referenceModuleVersion));
        Check.NotNull(referencePackageName, nameof(referencePackageName));
        Check.NotNull(componentNameWithNamespace, nameof(componentNameWithNamespace));
        Check.NotNull(options, nameof(options));
        
        // The page is located through its model class first, then its markup by name.
        var fileEntries = await GetEntriesFromSourceCodeAsync(referenceModuleName, referenceModuleVersion);
        var cshtmlCsFile = await FindCshtmlCsFileAsync(fileEntries, referencePackageName, componentNameWithNamespace);
        var cshtmlFile = await FindCshtmlFileAsync(fileEntries, cshtmlCsFile);
        
        // Also reached when no .cshtml.cs matched, because FindCshtmlFileAsync then compares names
        // against null.
        if (cshtmlFile == null)
        {
           throw new AbpStudioException("AbpStudio:FileNotFoundInSourceCode").WithData("Name", componentNameWithNamespace);
        }
        
        // Unlike the Blazor copy, the file name is kept, e.g. "Pages/Account/Register.cshtml".
        var componentPath = CalculateTargetPath(targetProjectPath, cshtmlFile);

        if (!Directory.Exists(Path.GetDirectoryName(componentPath)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(componentPath)!);
        }

        if (options.IncludeJavascript)
        {
            // Each additional file goes to its own CalculateTargetPath, the same folder because it
            // sits beside the .cshtml.
            await OverrideAdditionalFile(targetProjectPath, fileEntries, cshtmlFile, ".js");  
        }
        
        if (options.IncludeCss)
        {
            await OverrideAdditionalFile(targetProjectPath, fileEntries, cshtmlFile, ".css");  
            // Both stylesheet kinds are tried; each one that exists is copied and a missing one is
            // skipped.
            await OverrideAdditionalFile(targetProjectPath, fileEntries, cshtmlFile, ".scss");  
        }

        var content = cshtmlFile.Content;

        if (options.OverridePageModel)
        {
            // A null or empty result, meaning no model was generated, leaves the markup's @model
            // untouched.
            var modelClassName = await OverrideCsFileAsync(targetProjectPath, fileEntries, cshtmlFile);
            
            if (!modelClassName.IsNullOrWhiteSpace())
            {
                content = ReplacePageModalName(content, modelClassName);
            }
        }
        
        // Markup is written last, after any @model rewrite.
        await File.WriteAllTextAsync(componentPath, content.Trim());
    }

    /// <summary>
    /// Derives the names used by both rewrites; a class with no namespace gets the bare override
    /// name.
    /// </summary>
    private static string ReplacePageModalName(string content, string classFullName)
    {
        var className = classFullName.Split(".").Last();

        var classNamespace = classFullName.Split(".").SkipLast(1).JoinAsString(".");
       
       var overrideClassName = GetOverridenPageModelName(className);
       
       var overridePageClassNamespace = classNamespace.IsNullOrWhiteSpace() ? overrideClassName : classNamespace + "." + overrideClassName;

       // Both the fully qualified and the short @model forms are rewritten. For example, "@model
       // Volo.Account.Web.Pages.Account.LoginModel" becomes "@model
       // Volo.Account.Web.Pages.Account.MyLoginModel", keeping the character that followed it.
       content = Regex.Replace(content, "@model\\s*" + classFullName + "(\\s|;)", "@model " + overridePageClassNamespace + "$1");
       
       // Catches the short form used when the namespace is imported: "@model LoginModel" becomes
       // "@model MyLoginModel".
       content = Regex.Replace(content, "@model\\s*" + className + "(\\s|;)", "@model " +overrideClassName + "$1");

       return content;
    }

    /// <summary>
    /// Generates the overriding page model and returns the original's full name, or null if the
    /// .cshtml.cs is absent or its class or namespace cannot be read.
    /// </summary>
    private async Task<string?> OverrideCsFileAsync(string targetProjectPath, FileEntryList fileEntries, FileEntry cshtmlFile)
    {
        var file = fileEntries.FirstOrDefault(x => x.Name.Equals(cshtmlFile.Name + ".cs", StringComparison.OrdinalIgnoreCase));

        if (file == null)
        {
            return null;
        }
        
        // First class declaration: "public class LoginModel : AccountPageModel" matches " class
        // LoginModel :", and stripping "class" and ':' leaves LoginModel.
        var classMatch = Regex.Match(file.Content, @"(;|{|\s)class\s*\S*\s*(:|{)").ToString().TrimStart();
        var baseClassName = classMatch .RemovePreFix("class").RemovePostFix(":", "{").Trim();
        
        // Handles both file-scoped "namespace X;" and block "namespace X {" forms; the first
        // declaration is used.
        var namespaceMatch = Regex.Match(file.Content, @"namespace\s*\S*\s*(;|{)").ToString();
       
        var baseClassNamespace = namespaceMatch.RemovePreFix("namespace").RemovePostFix(";", "{").Trim();

        if (baseClassName.IsNullOrWhiteSpace() || baseClassNamespace.IsNullOrWhiteSpace())
        {
            return null;
        }
        
        // Same constructor parsing as the Blazor code-behind: the raw parameter list plus the
        // comma-joined second word of each parameter.
        var ctorStr = Regex.Match(file.Content, "public\\s*"+ baseClassName + "\\S*\\(.*\\)").ToString();
        
        var constructorParameters = ctorStr.IsNullOrWhiteSpace() ? "": Regex.Match(ctorStr, "\\(.*\\)").ToString().RemovePreFix("(").RemovePostFix(")").Trim();

        var constructorValues = constructorParameters.IsNullOrWhiteSpace() ? "": constructorParameters.Split(",").Select(x => x.Split(" ",StringSplitOptions.RemoveEmptyEntries)[1]).JoinAsString(",");

        var nameSpaces = Regex.Matches(file.Content, @"using\s\s*.*\S*;").Select(x => x.ToString()).JoinAsString(Environment.NewLine);
        
        // The subclass keeps the original namespace, so only the class name changes in @model.
        var cshtmlCsFileModel = new
        {
            ClassName = GetOverridenPageModelName(baseClassName),
            Namespace = baseClassNamespace,
            BaseClassName = baseClassName,
            ConstructorParameters = constructorParameters,
            ConstructorValues = constructorValues,
            Namespaces = nameSpaces
        };
        
        var result = await _templateRenderer.RenderAsync("MvcPageModal.csproj", cshtmlCsFileModel);

        // Written at the original model file's relative path, so the project gets a .cshtml.cs
        // beside the copied .cshtml.
        await File.WriteAllTextAsync(CalculateTargetPath(targetProjectPath, file), result);
        
        return baseClassNamespace + "." + baseClassName;
    }

    private static string GetOverridenPageModelName(string baseClassName) => "My" + baseClassName;

    private async Task OverrideAdditionalFile(string targetProjectPath, FileEntryList fileEntries, FileEntry cshtmlFile, string extension)
    {
        // Swaps the .cshtml suffix for the extension:
        // "/Volo.Account.Web/Pages/Account/Login.cshtml" looks for ".../Login.js"
        // case-insensitively, then copies it unchanged.
        var file = fileEntries.FirstOrDefault(x => x.Name.Equals(cshtmlFile.Name.RemovePostFix(".cshtml") + extension, StringComparison.OrdinalIgnoreCase));
        
        if (file == null)
        {
            return;
        }

        await File.WriteAllTextAsync(CalculateTargetPath(targetProjectPath, file), file.Content);
    }
    
    /// <summary>
    /// Markup is the model file's name without ".cs"; a null model file makes the comparison fail
    /// for every entry, so null is returned.
    /// </summary>
    private async Task<FileEntry?> FindCshtmlFileAsync(FileEntryList fileEntries, FileEntry? cshtmlCsFile) => fileEntries.FirstOrDefault(x => x.Name == cshtmlCsFile?.Name.RemovePostFix(".cs"));

    /// <summary>
    /// For "Volo.Account.Public.Web.Pages.Account.RegisterModal" it searches the package's
    /// .cshtml.cs files for namespace "Volo.Account.Public.Web.Pages.Account" and class
    /// RegisterModal; the first file with both wins.
    /// </summary>
    private async Task<FileEntry?> FindCshtmlCsFileAsync(FileEntryList fileEntries, string referencePackageName, string componentNameWithNamespace) //Pages.Account.RegisterModal
    {
        var namespacePart = componentNameWithNamespace.Split(".").Reverse().Skip(1).Reverse().JoinAsString(".");
            
        var className = componentNameWithNamespace.Split(".").Last();
            
        foreach (var entry in fileEntries.Where(x => !x.IsDirectory && x.Name.Contains(referencePackageName) && x.Name.EndsWith(".cshtml.cs")).ToList())
        {
            // Requiring ';' or '{' after the namespace covers file-scoped and block declarations.
            var parentNamespaceMatches = Regex.IsMatch(entry.Content, @"namespace\s*" + namespacePart + @"\s*(;|{)");

            var classMatches = Regex.IsMatch(entry.Content, @"class\s*" + className + @"\s*");
                
            if (parentNamespaceMatches && classMatches)
            {
                return entry;
            }
        }

        return null;
    }
}
