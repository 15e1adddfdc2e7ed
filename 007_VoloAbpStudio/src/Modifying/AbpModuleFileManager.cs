/*
 * Edits C# module source files as plain text through an injected IFileSystem, using regular
 * expressions rather than a syntax tree. Each public method reads the whole file, rewrites the
 * string and writes it back, and no state is kept between calls. A full module name is split at
 * its last dot: the class name goes into a DependsOn attribute, and the rest becomes a using line.
 * ExtractModuleNameWithNamespace reads a file's public class and namespace, and
 * AddReplaceEmbeddedByPhysicalAsync uses it to name another package's module.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;

namespace Volo.Abp.Studio.Modifying;

public class AbpModuleFileManager : IAbpModuleFileManager, ITransientDependency
{
    public IFileSystem FileSystem { get; }

    public AbpModuleFileManager(IFileSystem fileSystem)
    {
        FileSystem = fileSystem;
    }

    public async Task AddDependencyAsync(string filePath, string moduleToAdd)
    {
        string fileContent = await FileSystem.File.ReadAllTextAsync(filePath);

        // Splitting "Acme.Blog.BlogModule" gives the class name BlogModule and the namespace
        // Acme.Blog.
        var moduleName = moduleToAdd.Split(".").Last();
        var @namespace = moduleToAdd.RemovePostFix("." + moduleName);
        fileContent = AddNamespaceIfNotExist(fileContent, @namespace);

        // Only the short class name is matched, so a typeof of that name anywhere leaves the
        // attributes untouched, although the using may already have been added above.
        var moduleIsDependent = Regex.IsMatch(
            fileContent,
            $"typeof\\s*\\(\\s*{moduleName}\\s*\\)");

        if (!moduleIsDependent)
        {
            if (Regex.IsMatch(fileContent, "\\[\\s*DependsOn\\s*\\(\\s*typeof"))
            {
                // The new module goes first: "[DependsOn(typeof(A))" becomes
                // "[DependsOn(typeof(X)," then a line break and "typeof(A))". Regex.Replace
                // applies this to every matching attribute.
                fileContent = Regex.Replace(
                    fileContent,
                    "\\[\\s*DependsOn\\s*\\(\\s*typeof",
                    match => $"{match.Value}({moduleName}),{Environment.NewLine}    typeof");
            }
            else if (Regex.IsMatch(fileContent, "\\[\\s*DependsOn\\s*\\(\\s*\\)"))
            {
                // For an empty DependsOn(), the closing parenthesis is removed, the entry is added
                // on its own line, and the attribute is closed again.
                fileContent = Regex.Replace(
                    fileContent,
                    "\\[\\s*DependsOn\\s*\\(\\s*\\)",
                    match => match.Value.TrimEnd(')').TrimEnd() + $"{Environment.NewLine}   typeof({moduleName}){Environment.NewLine})");
            }
            else
            {
                // With no DependsOn attribute at all, a new attribute is placed before each
                // "public class" match.
                fileContent = Regex.Replace(
                    fileContent,
                    "public\\s*class\\s*",
                    match => $"[DependsOn({Environment.NewLine}    typeof({moduleName}){Environment.NewLine})]{Environment.NewLine}" + match.Value);
            }
        }

        await FileSystem.File.WriteAllTextAsync(filePath, fileContent);
    }

    public async Task RemoveDependencyAsync(string filePath, string abpModuleName)
    {
        var fileContent = (await FileSystem.File.ReadAllTextAsync(filePath)).NormalizeLineEndings();

        var moduleName = abpModuleName.Split(".").Last();
        var @namespace = abpModuleName.RemovePostFix("." + moduleName);

        // The order of the three removals lets separators go with the entry. First ", typeof(X)"
        // removes X when it follows another entry, then "typeof(X), " removes it when it comes
        // first, and the bare form removes a sole entry. For example, "typeof(A), typeof(X)"
        // becomes "typeof(A)" in the first step.
        fileContent = Regex.Replace(
            fileContent,
            $",\\s*typeof\\s*\\(\\s*{moduleName}\\s*\\)",
            string.Empty);

        fileContent = Regex.Replace(
            fileContent,
            $"typeof\\s*\\(\\s*{moduleName}\\s*\\)\\s*,\\s*",
            string.Empty);

        fileContent = Regex.Replace(
            fileContent,
            $"typeof\\s*\\(\\s*{moduleName}\\s*\\)",
            string.Empty);

        // The using goes only when no typeof is left, since a remaining one may name a module of
        // the same namespace. Leading whitespace goes with the using so no blank line remains. A
        // using on the first line leaves the break after it, which the TrimStart below removes.
        if (!Regex.IsMatch(fileContent, "typeof\\s*\\("))
        {
            fileContent = Regex.Replace(
                fileContent,
                $"\\s*using\\s*{@namespace.Replace(".", "\\.")}\\s*;",
                string.Empty);
        }

        await FileSystem.File.WriteAllTextAsync(filePath, fileContent.TrimStart());
    }

    public async Task<string?> ExtractModuleNameWithNamespace(string filePath)
    {
        var fileContent = (await FileSystem.File.ReadAllTextAsync(filePath)).NormalizeLineEndings();

        var classNameMatch = Regex.Match(fileContent, "public\\s*class\\s*(\\w*)");
        if (!classNameMatch.Success)
        {
            return null;
        }

        // The match is the whole "public class Foo" text, so its last space-separated piece is the
        // class name.
        var moduleName = classNameMatch.ToString()!.Split(" ").Last().Trim();

        var @namespaceMatch = Regex.Match(
            fileContent,
            "namespace\\s*((\\w*\\.*)*)\\s*(;|{)");
        if (!@namespaceMatch.Success)
        {
            return null;
        }

        // Removing the terminator and the keyword turns "namespace Acme.Blog {" into "Acme.Blog.",
        // with the dot ready for the class name.
        var @namespace = @namespaceMatch.Groups.Count > 0
            ? @namespaceMatch.ToString()!.TrimEnd(';', '{').TrimEnd().Split(" ").Last().TrimStart() + "."
            : string.Empty;

        return @namespace + moduleName;
    }

    public bool IsAbpModule(string filePath)
    {
        var fileContent = FileSystem.File.ReadAllText(filePath).NormalizeLineEndings();

        // Either an AbpModule base class or a using of Volo.Abp.Modularity anywhere in the file is
        // enough.
        return Regex.Match(fileContent, ":\\s*AbpModule\\s*").Success
               || Regex.Match(fileContent, "using\\s*Volo.Abp.Modularity\\s*;").Success;
    }

    public async Task AddReplaceEmbeddedByPhysicalAsync(string targetPackage, string referencePackage, string filePath, string referencePackageFilePath)
    {
        var referencePackageAbpModuleName = await ExtractModuleNameWithNamespace(referencePackageFilePath);
        if (referencePackageAbpModuleName == null)
        {
            return;
        }
        
        string fileContent = await FileSystem.File.ReadAllTextAsync(filePath);
        var moduleName = referencePackageAbpModuleName.Split(".").Last();
        var @namespace = referencePackageAbpModuleName.RemovePostFix("." + moduleName);

        // An existing call for the same short class name means the file is already set up, so
        // nothing is written.
        if (Regex.IsMatch(fileContent, $"\\.\\s*FileSets\\.\\s*ReplaceEmbeddedByPhysical\\s*<\\s*{moduleName}\\s*>"))
        {
            return;
        }

        var isAdded = false;
        var hostingEnvironmentVariableName = "hostingEnvironment";
        var relativePath = PathHelper.GetRelativePath(targetPackage, FileSystem.Path.GetDirectoryName(referencePackage)!);
        // Separators become {0}, and the emitted string.Format restores them as
        // Path.DirectorySeparatorChar at run time, so "../Blog" becomes "..{0}Blog".
        var relativePathFormatted = relativePath.Replace("\\", "{0}").Replace("/", "{0}");

        // The character class excludes ( ; | { / and ), so each match reaches back to the nearest
        // such character and captures the receiver text in front of FileSets, such as a line break
        // and "options".
        fileContent = Regex.Replace(
            fileContent,
            "[^(;|{|\\/)]*\\.\\s*FileSets\\.\\s*ReplaceEmbeddedByPhysical",
            match =>
            {
                if (isAdded)
                {
                    return match.Value;
                }
                
                // Only the first match changes. The new call is written ahead of it by repeating
                // the captured receiver text, and the existing call follows unchanged. The emitted
                // code uses a hostingEnvironment variable, which must be in scope.
                var result = match.Value + $"<{moduleName}>(Path.Combine({hostingEnvironmentVariableName}.ContentRootPath, string.Format(\"{relativePathFormatted}\", Path.DirectorySeparatorChar)));";
                isAdded = true;
                
                return result + match.Value;
            });

        if (isAdded)
        {
            // Each call prepends its using line, so the module namespace ends up topmost.
            fileContent = AddNamespaceIfNotExist(fileContent, "System.IO");
            fileContent = AddNamespaceIfNotExist(fileContent, "Volo.Abp.VirtualFileSystem");
            fileContent = AddNamespaceIfNotExist(fileContent, @namespace);
            
            await FileSystem.File.WriteAllTextAsync(filePath, fileContent);
        }
    }

    private string AddNamespaceIfNotExist(
        string fileContent,
        string nameSpace)
    {
        // A file-scoped or block declaration of the same namespace counts as already imported.
        // Otherwise the using line is placed at the very top of the file.
        var isNamespaceAdded = Regex.IsMatch(
            fileContent,
            $"namespace\\s*{nameSpace}\\s*(;|{{)");

        var isUsingAdded = Regex.IsMatch(
            fileContent,
            $"using\\s*{nameSpace}\\s*;");

        if (!isNamespaceAdded && !isUsingAdded)
        {
            return $"using {nameSpace};" + Environment.NewLine + fileContent;
        }

        return fileContent;
    }
}
