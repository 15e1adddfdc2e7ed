/*
 * Converts package references between module projects into project references and, for each
 * converted pair, makes the target module serve the reference module's embedded files from its
 * physical folder. ConvertAsync finds the .csproj files under the target module's directory and
 * under each reference module's directory, and asks the csproj manager to convert every
 * target/reference pair. When a conversion succeeds, ConfigureVirtualFileSystem works out the
 * reference module's ABP module class and finds the target project's module file. It then prepends
 * any missing using directives, appends a ReplaceEmbeddedByPhysical call only if the file already
 * contains one, and writes the file back.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Analyzing.Models;
using Volo.Abp.Studio.Analyzing.Models.Module;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Packages;

namespace Volo.Abp.Studio.Modules.Installing;

public class ModulePackageReferenceConverter : IModulePackageReferenceConverter, ITransientDependency
{
    public IFileSystem FileSystem { get; }

    private readonly ICsprojFileManager _csprojFileManager;
    private readonly IPackageInfoLoader _packageInfoLoader;
    private readonly IAbpModuleFileManager _abpModuleFileManager;

    public ModulePackageReferenceConverter(
        ICsprojFileManager csprojFileManager,
        IPackageInfoLoader packageInfoLoader,
        IAbpModuleFileManager abpModuleFileManager,
        IFileSystem fileSystem)
    {
        FileSystem = fileSystem;
        _csprojFileManager = csprojFileManager;
        _packageInfoLoader = packageInfoLoader;
        _abpModuleFileManager = abpModuleFileManager;
    }

    /// <summary>
    /// Both arguments are file paths, and only their containing directories are searched. Every
    /// target project is tried against every reference project, so two target and three reference
    /// projects give six conversion attempts per module.
    /// </summary>
    public async Task ConvertAsync([NotNull]string targetModulePath, [NotNull]params string[] referenceModules)
    {
        Check.NotNull(targetModulePath, nameof(targetModulePath));
        Check.NotNull(referenceModules, nameof(referenceModules));

        var targetProjects = GetProjectFiles(Path.GetDirectoryName(targetModulePath));

        foreach (var referenceModule in referenceModules)
        {
            var moduleProjects = GetProjectFiles(Path.GetDirectoryName(referenceModule));

            foreach (var targetProject in targetProjects)
            {
                foreach (var moduleProject in moduleProjects)
                {
                    if (await _csprojFileManager.ConvertPackageReferenceToProjectReferenceAsync(targetProject, moduleProject))
                    {
                        await ConfigureVirtualFileSystem(targetProject, moduleProject);
                    }
                }
            }
        }
    }

    private List<string> GetProjectFiles(string solutionDirectory)
    {
        return FileSystem.Directory.GetFiles(solutionDirectory, "*.csproj", SearchOption.AllDirectories).ToList();
    }

    private async Task ConfigureVirtualFileSystem(string targetProject, string moduleProject)
    {
        var modulePackageAbpModuleName = await GetReferenceModulePackageAbpModuleName(moduleProject);

        if (modulePackageAbpModuleName == null)
        {
            return;
        }

        // Only the first *Module.cs file that the module file manager accepts as an ABP module is
        // edited.
        var targetModuleFile = FileSystem.Directory.GetFiles(FileSystem.Path.GetDirectoryName(targetProject), "*Module.cs", SearchOption.AllDirectories)
            .FirstOrDefault(x => _abpModuleFileManager.IsAbpModule(x));

        if (targetModuleFile == null)
        {
            return;
        }

        var content = await FileSystem.File.ReadAllTextAsync(targetModuleFile);

        content = await AddNamespacesAsync(content, modulePackageAbpModuleName);

        var newEntry = await GetNewEntryAsync(targetProject, moduleProject, modulePackageAbpModuleName);

        // Without an existing ReplaceEmbeddedByPhysical call, the file is still rewritten, but
        // only its using directives change.
        if (content.Contains("ReplaceEmbeddedByPhysical"))
        {
            content = await AddNewEntryToExistingEntries(content, newEntry);
        }

        await FileSystem.File.WriteAllTextAsync(targetModuleFile, content);
    }

    private async Task<string> AddNewEntryToExistingEntries(string content, string newEntry)
    {
        // The match starts just after the nearest preceding '(', '{', '|', ';' or ')'. It
        // therefore takes in the line break and indentation before the statement, and runs to the
        // statement's closing semicolon.
        var replaceEmbeddedByPhysicalPathRegex = new Regex(@"[^({|;)]*FileSets\s*\.\s*ReplaceEmbeddedByPhysical\.*[^;]*;");

        // A count of 1 means the new entry is added after the first matching statement only.
        content = replaceEmbeddedByPhysicalPathRegex.Replace(content, match =>
        {
            var hostingEnvName = "hostingEnvironment";
            // The replaced string is thrown away, and the evaluator only captures text. In
            // "Path.Combine(env.ContentRootPath", the match cannot cross '(' and yields
            // "env.ContentRootPath", so the name becomes "env".
            Regex.Replace(match.ToString(), @"[^\(]*\s*\.\s*ContentRootPath",
                innerMatch =>
                {
                    hostingEnvName = innerMatch.ToString().Replace("ContentRootPath", "").Replace(".", "");
                    return string.Empty;
                });

            newEntry = newEntry.Replace("hostingEnvironment", hostingEnvName);
            var prefix = "options.";

            // Because '.' does not match a newline, this captures from the leading line break and
            // indentation up to "FileSets", for example "\n    options.". The new entry then sits
            // on its own line with the same indentation and receiver.
            Regex.Replace(match.ToString(), @"\s*.*\s*FileSets",
                innerMatch =>
                {
                    prefix = innerMatch.ToString().Replace("FileSets", "");
                    return string.Empty;
                });

            newEntry = prefix + newEntry;

            return match?.ToString() + newEntry;
        }, 1);

        return content;
    }

    private async Task<string> GetNewEntryAsync(string targetProject, string moduleProject, string modulePackageAbpModuleName)
    {
        // Separators in the relative path become "{0}", so string.Format in the generated code
        // inserts the runtime's separator; "../Foo.Domain" becomes "..{0}Foo.Domain".
        var replaceBy = PathHelper.GetRelativePath(targetProject, Path.GetDirectoryName(moduleProject)!, false).Replace("\\", "/").Replace("/", "{0}");
        // The class name is the last dot segment, so "Acme.Foo.FooDomainModule" gives
        // "FooDomainModule".
        var replaceByModuleName = modulePackageAbpModuleName.Split(".").Last();

        // The entry has no receiver or indentation, and "hostingEnvironment" is a placeholder;
        // AddNewEntryToExistingEntries fills in both.
        var newEntry = $@"FileSets.ReplaceEmbeddedByPhysical<{replaceByModuleName}>(Path.Combine(hostingEnvironment.ContentRootPath, string.Format(""{replaceBy}"", Path.DirectorySeparatorChar)));";
        return newEntry;
    }

    private async Task<string> AddNamespacesAsync(string content, string modulePackageAbpModuleName)
    {
        // The namespace is every segment but the last, so "Acme.Foo.FooDomainModule" gives
        // "Acme.Foo". Each missing using is prepended, so System.IO ends up first.
        var abpModuleNamespace = modulePackageAbpModuleName.Split(".").SkipLast(1).JoinAsString(".");
        if (!Regex.IsMatch(content, @"using\s*" + abpModuleNamespace.Replace(".", "\\.") + @"\s*;"))
        {
            content = $"using {abpModuleNamespace};" + Environment.NewLine + content;
        }

        if (!Regex.IsMatch(content, @"using\s*Volo\.Abp\.VirtualFileSystem\s*;"))
        {
            content = "using Volo.Abp.VirtualFileSystem;" + Environment.NewLine + content;
        }

        if (!Regex.IsMatch(content, @"using\s*System\.IO\s*;"))
        {
            content = "using System.IO;" + Environment.NewLine + content;
        }

        return content;
    }

    private async Task<string?> GetReferenceModulePackageAbpModuleName(string moduleProject)
    {
        // The package file must sit beside the .csproj with the same base name; otherwise null is
        // returned and no file is edited.
        var packagePath = moduleProject.RemovePostFix(".csproj") + ".abppkg";
        if (!FileSystem.File.Exists(packagePath))
        {
            return null;
        }

        var analyze = (await _packageInfoLoader.LoadWithAnalyzeAsync(packagePath)).Analyze;
        // The package analysis takes priority, and only an entry of type "abpModule" that is an
        // AbpModuleAnalyzeModel is used.
        var abpModule = analyze?.Contents.FirstOrDefault(x => x.ContentType == "abpModule");
        if (abpModule is AbpModuleAnalyzeModel abpModuleAnalyze)
        {
            return $"{abpModuleAnalyze.Namespace}.{abpModuleAnalyze.Name}";
        }

        // As a fallback, the first module file under the project folder that yields a name is
        // used.
        var moduleFiles = FileSystem.Directory.GetFiles(FileSystem.Path.GetDirectoryName(moduleProject), "*Module.cs", SearchOption.AllDirectories);

        foreach (var moduleFile in moduleFiles)
        {
            var moduleName = await _abpModuleFileManager.ExtractModuleNameWithNamespace(moduleFile);

            if (moduleName != null)
            {
                return moduleName;
            }
        }

        return null;
    }
}
