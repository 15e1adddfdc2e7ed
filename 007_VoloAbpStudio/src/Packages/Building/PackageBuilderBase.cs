/*
 * Turns a set of template files into a new .NET project inside an ABP module. BuildAsync loads the
 * template entries, fills the Scriban globals, renders names and contents, swaps the placeholder
 * solution names, writes the files to a new directory, and then wires each generated .csproj and
 * .abppkg into the module. Subclasses choose the template through TemplatePath or override any
 * step; a subclass that sets "config" before calling base keeps its own values. Services are
 * resolved on access through CachedServiceProvider, which must be set before BuildAsync, since
 * saving and wiring use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Scriban;
using Scriban.Runtime;
using Volo.Abp.Cli.IO;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.Cli.ProjectBuilding;
using Volo.Abp.Cli.ProjectBuilding.Building.Steps;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Cli.Utils;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages.Building.Utils;
using Volo.Abp.Studio.Packages.Modifying;
using Volo.Abp.Studio.Services;
using Volo.Abp.TextTemplating;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.Studio.Packages.Building;

public abstract class PackageBuilderBase : IPackageBuilder, ITransientDependency
{
    /// <summary>
    /// Virtual-file-system folder whose entries GetTemplateEntriesAsync loads; subclasses point it
    /// below BaseTemplatePath. If it is left empty, a build that has no preloaded files throws.
    /// </summary>
    protected virtual string TemplatePath { get; set; }
    
    protected const string BaseTemplatePath = "/Volo/Abp/Studio/TextTemplates/Dotnet";

    /// <summary>
    /// Each of these properties resolves its service on every access through CachedServiceProvider,
    /// so none works until that provider is assigned.
    /// </summary>
    protected IDotnetSlnFileService DotnetSlnFileService => CachedServiceProvider.GetRequiredService<IDotnetSlnFileService>();
    protected IFileSystem FileSystem => CachedServiceProvider.GetRequiredService<IFileSystem>();
    protected ITemplateRenderer TemplateRenderer => CachedServiceProvider.GetRequiredService<ITemplateRenderer>();
    protected PackageBuilderOptions PackageBuilderOptions => CachedServiceProvider.GetRequiredService<IOptions<PackageBuilderOptions>>().Value;
    protected IModuleFileManager ModuleFileManager => CachedServiceProvider.GetRequiredService<IModuleFileManager>();
    protected PackageFileManager PackageFileManager => CachedServiceProvider.GetRequiredService<PackageFileManager>();
    protected IPackageStore PackageStore => CachedServiceProvider.GetRequiredService<IPackageStore>();
    protected RandomPortService RandomPortService => CachedServiceProvider.GetRequiredService<RandomPortService>();
    protected IAsyncTaskService AsyncTaskService => CachedServiceProvider.GetRequiredService<IAsyncTaskService>();
    protected ILaunchSettingsFileManager LaunchSettingsFileManager => CachedServiceProvider.GetRequiredService<ILaunchSettingsFileManager>();
    protected IAppSettingsFileManager AppSettingsFileManager => CachedServiceProvider.GetRequiredService<IAppSettingsFileManager>();
    protected ICmdHelper CmdHelper => CachedServiceProvider.GetRequiredService<ICmdHelper>();
    protected IVirtualFileProvider VirtualFileProvider => CachedServiceProvider.GetRequiredService<IVirtualFileProvider>();
    protected ICsprojFileManager CsprojFileManager => CachedServiceProvider.GetRequiredService<ICsprojFileManager>();
    protected  Volo.Abp.Internal.Telemetry.ITelemetryService TelemetryService => CachedServiceProvider.GetRequiredService<
        Volo.Abp.Internal.Telemetry.ITelemetryService>();

    public ICachedServiceProvider CachedServiceProvider { get; set; }

    /// <summary>
    /// Renaming runs on the already rendered names and contents, and AddCommonsAsync scans the
    /// directory that SaveAsync wrote, so it has to come last. Returns one PackageInfo per .abppkg
    /// found in the new directory.
    /// </summary>
    public virtual async Task<List<PackageInfo>> BuildAsync(PackageBuilderContext context)
    {
        // Callers may preload Files; only an empty list triggers loading from TemplatePath.
        if (context.Files.Count == 0)
        {
            context.Files = await GetTemplateEntriesAsync();
        }
        
        // Exposes RenderingHelpers to templates under "helpers" unless the caller already put
        // something there.
        if(!context.MainScribanScriptObject.ContainsKey("helpers"))
        {
            context.MainScribanScriptObject["helpers"] = new RenderingHelpers();
        }
        
        // Only filled when absent, so a subclass that sets "config" first, as the class library
        // builder does, replaces all of these defaults.
        if(!context.MainScribanScriptObject.ContainsKey("config"))
        {
            // TargetFramework and AbpVersion are taken from the module's existing projects, and
            // net9.0 and 9.3.6 are used when nothing is found.
            context.MainScribanScriptObject["config"] = new
            {
                LocalAbpPath = context.LocalAbpPath,
                Name = context.Name,
                TargetFramework = await FindTargetFrameworkOrNull(context.Module) ?? "net9.0",
                AspNetCoreVersion = "9.0.*",
                AbpVersion = await FindAbpVersionOrNull(context.Module) ?? "9.3.6",
                Options = context.Options.GetDictionaryAsAnonObject(true),
            };
        }
        
        await RenderAsync(context);

        await RenameSolutionAsync(context);
        
        var projectDirectory = await SaveAsync(context);

        return await AddCommonsAsync(context, projectDirectory);
    }

    /// <summary>
    /// Returns null when no package of the module yields a matching framework, including when the
    /// module has no packages.
    /// </summary>
    private async Task<string> FindTargetFrameworkOrNull(ModuleInfo module)
    {
        foreach (var package in module.Packages.Values)
        {
            // Swaps the .abppkg extension for .csproj, e.g. ".../Acme.Domain/Acme.Domain.abppkg"
            // becomes ".../Acme.Domain/Acme.Domain.csproj". This relies on both files sharing a
            // name and folder. The first framework starting with "net" but not "netstandard" wins,
            // in the order the packages are enumerated.
            var found = (await CsprojFileManager.GetTargetFrameworksAsync(package.Path.RemovePostFix(".abppkg") + ".csproj"))
                .FirstOrDefault(x => x.StartsWith("net", StringComparison.OrdinalIgnoreCase) &&
                                     !x.StartsWith("netstandard", StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                return found;
            }
        }
        
        return null;
    }

    /// <summary>
    /// A null result lets BuildAsync fall back to its default ABP version.
    /// </summary>
    private async Task<string> FindAbpVersionOrNull(ModuleInfo module)
    {
        return await CsprojFileManager.GetAbpVersionOfSolutionAsync(module.Path);
    }

    /// <summary>
    /// Refuses to reuse a directory: if one already exists, an AbpStudioException carrying the
    /// folder name is raised, so a build never writes into existing files.
    /// </summary>
    protected void CreateProjectDirectory(string projectDirectory)
    {
        #region Handle Existing Directory

        if (FileSystem.Directory.Exists(projectDirectory))
        {
            throw new AbpStudioException("AbpStudio:ProjectAlreadyExist")
                .WithData("ProjectName", FileSystem.Path.GetFileName(projectDirectory));
        }

        #endregion

        CreateDirectoryIfNotExists(projectDirectory);
    }

    private void CreateDirectoryIfNotExists(string directory)
    {
        if (FileSystem.Directory.Exists(directory))
        {
            return;
        }

        FileSystem.Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Looks for common.props starting in the project's folder and moving up one parent per step,
    /// adding "..\\" to the relative path each time. The template's &lt;!--common.props--&gt;
    /// marker becomes an Import of the first file found, or is removed if none exists up to the
    /// root. E.g. for /sln/src/Acme.Lib/Acme.Lib.csproj with /sln/common.props, the checks go
    /// /sln/src/Acme.Lib, then /sln/src, then /sln, giving Import Project="..\..\common.props".
    /// </summary>
    protected async Task AddCommonPropsAsync(string projectFile)
    {
        var commonPropsFilePathPrefix = "";
        var currentDirectory = FileSystem.Path.GetDirectoryName(projectFile);

        string commonPropsFile;
        do
        {
            commonPropsFile = FileSystem.Directory
                .GetFiles(currentDirectory, "common.props", SearchOption.TopDirectoryOnly)
                .FirstOrDefault();

            if (commonPropsFile != null)
            {
                break;
            }

            // At the root Parent is null, which ends the loop with commonPropsFile still null.
            currentDirectory = FileSystem.DirectoryInfo.FromDirectoryName(currentDirectory).Parent?.FullName;
            commonPropsFilePathPrefix += "..\\";
        } while (!currentDirectory.IsNullOrWhiteSpace());

        var content = await FileSystem.File.ReadAllTextAsync(projectFile);
        if (commonPropsFile == null)
        {
            content = content.Replace("<!--common.props-->", "");
        }
        else
        {
            var commonPropsContent = await System.IO.File.ReadAllTextAsync(commonPropsFile);
            content = content.Replace("<!--common.props-->",
                Environment.NewLine + "    <Import Project=\"" + commonPropsFilePathPrefix + "common.props\" />" +
                Environment.NewLine);

            //Also, don't inherit these directives
            if (commonPropsContent.Contains(@"<LangVersion>"))
            {
                // The pattern also removes the whitespace before the element so no blank line is
                // left, and .* keeps each match within one line.
                content = Regex.Replace(content, @"\s*<LangVersion>.*<\/LangVersion>", string.Empty);
            }

            if (commonPropsContent.Contains(@"<Nullable>"))
            {
                content = Regex.Replace(content, @"\s*<Nullable>.*<\/Nullable>", string.Empty);
            }

            if (commonPropsContent.Contains(@"<NoWarn>"))
            {
                content = Regex.Replace(content, @"\s*<NoWarn>.*<\/NoWarn>", string.Empty);
            }
        }

        await FileSystem.File.WriteAllTextAsync(projectFile, content);
    }

    protected async Task AddProjectToDotnetSlnFileAsync(string modulePath, string projectPath, string folder = "src")
    {
        // The solution file path is derived from the module path, so the project is added to the
        // module's solution under the given solution folder, "src" by default.
        var moduleSlnPath = ModuleHelper.CalculateDotnetSlnFilePath(modulePath);
        await DotnetSlnFileService.AddProjectAsync(moduleSlnPath, projectPath, folder);
    }

    /// <summary>
    /// Writes &lt;packageName&gt;.abppkg with the given role into packageDirectory and returns that
    /// file's full path.
    /// </summary>
    protected virtual async Task<string> CreateAbpPackageAsync(string packageDirectory, string packageName, string packageRole)
    {
        var fileName = $"{packageName}.abppkg";
        var packagePath = FileSystem.Path.Combine(packageDirectory, fileName);
        await PackageFileManager.CreateAsync(packagePath, packageRole, false);
        return packagePath;
    }
    
    /// <summary>
    /// Does not install inline: the work is handed to AsyncTaskService as a named task under a
    /// shared group description.
    /// </summary>
    protected async Task RunInstallLibsAsync(string directory)
    {
        var installLibsService = CachedServiceProvider.GetRequiredService<IInstallLibsService>();

        await AsyncTaskService
            .AddTaskAsync(
                new()
                {
                    Definition = "Installing client side libraries",
                    Task = async () =>
                    {
                        await installLibsService.InstallLibsAsync(directory);
                    }
                },
                "The solution is being prepared before first run in the background tasks");
    }

    /// <summary>
    /// Same pattern as RunInstallLibsAsync, with bundling of the directory as the task.
    /// </summary>
    protected async Task RunBundleAsync(string directory)
    {
        var bundlingService = CachedServiceProvider.GetRequiredService<Volo.Abp.Cli.Bundling.IBundlingService>();
             
        await AsyncTaskService 
            .AddTaskAsync(
                new()
                {
                    Definition = "Bundling client side libraries",
                    Task = async () =>
                    {
                        await bundlingService.BundleAsync(directory, true, "webassembly");
                    }
                },
                "The solution is being prepared before first run in the background tasks");
    }

    /// <summary>
    /// Throws BusinessException when TemplatePath is unset; otherwise returns every entry under
    /// that path from the virtual file system.
    /// </summary>
    protected virtual async Task<List<FileEntry>> GetTemplateEntriesAsync()
    {
        if (TemplatePath.IsNullOrWhiteSpace())
        {
            throw new BusinessException();
        }

        return await VirtualFileProviderHelper.GetAllAsync(VirtualFileProvider, TemplatePath);
    }

    /// <summary>
    /// Makes two passes with the same TemplateContext. First, each .templating file's script runs
    /// only for its side effects, using the helpers to rename or delete entries near it. Then the
    /// .templating files are dropped, and the remaining names and contents are rendered as
    /// templates.
    /// </summary>
    protected virtual async Task RenderAsync(PackageBuilderContext context)
    {
        // Static state read by RenderingHelpers; it is set back to null at the end of the method.
        RenderingHelpers.Files = context.Files;
        
        // Rename file/folder names with file/folders that has .templating extensions
        foreach (var file in context.Files.Where(x => x.Name.EndsWith("/.templating")).ToArray())
        {
            // The loop runs over a copy because helpers called by the script may remove entries
            // from context.Files. The rendered output of these scripts is discarded.
            RenderingHelpers.File = file;
            await Template.Parse(file.Content, file.Name).RenderAsync(context.ScribanTemplateContext);
        }

        context.Files.RemoveAll(x => x.Name.EndsWith("/.templating"));

        // Entries ending with an excluded postfix (images, fonts and .docx by default) keep both
        // their name and their content untouched.
        var files = context.Files
            .Where(x => !context.ExcludedFromRenderingFilePostfixes.Any(p => x.Name.EndsWith(p)))
            .ToArray();
        
        foreach (var file in files)
        {
            RenderingHelpers.File = file;
            // Names are rendered too, so a path can contain Scriban expressions; directories get
            // only their name rendered.
            file.SetName(await Template.Parse(file.Name).RenderAsync(context.ScribanTemplateContext));

            if (!file.IsDirectory)
            {
                file.SetContent(await Template.Parse(file.Content).RenderAsync(context.ScribanTemplateContext));
            }
        }

        RenderingHelpers.Files = null;
        RenderingHelpers.File = null;
    }

    /// <summary>
    /// Runs synchronously; the completed task only satisfies the virtual async signature.
    /// </summary>
    protected virtual Task RenameSolutionAsync(PackageBuilderContext context)
    {
        new SolutionRenamer(
                context.Files,
                context.PlaceholderSolutionName.CompanyName,
                context.PlaceholderSolutionName.ProjectName,
                context.SolutionName.CompanyName,
                context.SolutionName.ProjectName
            )
            .Run();

        return Task.CompletedTask;
    }

    /// <summary>
    /// The new project goes beside context.Directory, not inside it: for Directory /sln/src/Old and
    /// Name Acme.Lib it is /sln/src/Acme.Lib.
    /// </summary>
    protected virtual async Task<string> SaveAsync(PackageBuilderContext context)
    {
        var projectDirectory = FileSystem.Path.Combine(
            FileSystem.Path.GetDirectoryName(context.Directory),
            context.Name
        );

        CreateProjectDirectory(projectDirectory);
        
        await FileSystemHelper.SaveAsync(FileSystem, projectDirectory, context.Files);

        return projectDirectory;
    }

    /// <summary>
    /// Turns a template path into a relative OS path, e.g. /src/Foo/a.cs becomes src\Foo\a.cs on
    /// Windows.
    /// </summary>
    protected virtual string NormalizePath(string path)
    {
        return path.RemovePreFix("/").Replace('/', FileSystem.Path.DirectorySeparatorChar);
    }

    protected virtual async Task<List<PackageInfo>> AddCommonsAsync(PackageBuilderContext context, string projectDirectory)
    {
        // Every .csproj under the new directory, at any depth, gets the common.props wiring and an
        // entry in the solution under context.Folder.
        foreach (var project in FileSystem.Directory.GetFiles(projectDirectory, "*.csproj", SearchOption.AllDirectories))
        {
            await AddCommonPropsAsync(project);
            await AddProjectToDotnetSlnFileAsync(context.Module.Path, project, context.Folder);
        }
        
        // Addding to .abpmdl is done in the end to ensure potential process that run depending on dotnet projects in abpmdl
        // are run correctly(i.e. patch process when running the solution)
        var packages = new List<PackageInfo>();
        // Each .abppkg is registered in the module and read back from PackageStore; these results
        // form the returned list.
        foreach (var project in FileSystem.Directory.GetFiles(projectDirectory, "*.abppkg", SearchOption.AllDirectories))
        {
            await ModuleFileManager.AddPackageAsync(context.Module.Path, project, context.Folder);
            packages.Add(await PackageStore.GetAsync(project));
        }
        
        return packages;
    }

    /// <summary>
    /// Copies the module, directory, folder, options, placeholder name and LocalAbpPath into a
    /// fresh context for another package type, with the name given that type's suffix. Files and
    /// Scriban state start empty in the new context.
    /// </summary>
    protected static PackageBuilderContext ConvertPackageBuilderContext(PackageBuilderContext context, string packageType)
    {
        return new PackageBuilderContext(
            context.Module,
            packageType,
            PackageBuilderBase.EnsurePackageSuffix(context.Name, packageType),
            context.Directory,
            context.Folder,
            context.Options,
            context.PlaceholderSolutionName)
        {
            LocalAbpPath = context.LocalAbpPath
        };
    }
    
    /// <summary>
    /// Strips the type's suffix ignoring case, e.g. Acme.Shop.Domain with lib.domain gives
    /// Acme.Shop. PackageBuilderContext parses its SolutionName from this result.
    /// </summary>
    public static string GetProjectName(string packageName, string packageType)
    {
        return packageName.RemovePostFix(
            StringComparison.OrdinalIgnoreCase,
            GetPackageSuffix(packageType)
        );
    }

    /// <summary>
    /// Appends only the suffix parts the name lacks. The parts after the leading dot are consumed
    /// in order whenever an equal, case-sensitive name segment appears. E.g. Acme.Shop with
    /// lib.domain-shared gives Acme.Shop.Domain.Shared, while Acme.Domain gives Acme.Domain.Shared
    /// because Domain is already present.
    /// </summary>
    public static string EnsurePackageSuffix(string packageName, string packageType)
    {
        var packageSuffix = GetPackageSuffix(packageType);
        // Unknown types have an empty suffix. Names that already end with the suffix, ignoring
        // case, are returned unchanged.
        if (packageSuffix.IsNullOrEmpty() || packageName.EndsWith(packageSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return packageName;
        }

        var packageSuffixParts = packageSuffix
            .Split('.')
            .Skip(1)
            .ToList();
        
        var nameParts = packageName.Split('.');
        foreach (var namePart in nameParts)
        {
            if (namePart == packageSuffixParts.FirstOrDefault())
            {
                packageSuffixParts.RemoveAt(0);
            }
        }

        packageSuffixParts.Insert(0, packageName);

        return string.Join('.', packageSuffixParts);
    }

    /// <summary>
    /// Maps a package type key to its project-name suffix; any unlisted key yields an empty string.
    /// </summary>
    public static string GetPackageSuffix(string packageType)
    {
        return packageType switch
        {
            "lib.domain" => ".Domain",
            "lib.domain-shared" => ".Domain.Shared",
            "lib.application" => ".Application",
            "lib.application-contracts" => ".Application.Contracts",
            "lib.ef" => ".EntityFrameworkCore",
            "lib.http-api" => ".HttpApi",
            "lib.http-api-client" => ".HttpApi.Client",
            "lib.mongodb" => ".MongoDB",
            "lib.mvc" => ".Web",
            "lib.blazor" => ".Blazor",
            "lib.blazor-wasm" => ".Blazor.WebAssembly",
            "lib.blazor-server" => ".Blazor.Server",

            "host.http-api" => ".HttpApi.Host",
            "host.mvc" => ".Web.Host",
            "host.auth" => ".AuthServer",
            "host.blazor-wasm" => ".Blazor.Client",
            "host.blazor-server" => ".Blazor.Host",
            "host.api-gateway-ocelot" => ".Gateway",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Exposed to templates as "helpers". Its static methods act on the entry RenderAsync is
    /// processing, so they only work while Files and File are set.
    /// </summary>
    public class RenderingHelpers : ScriptObject
    {
        public static List<FileEntry> Files { get; set; }
        public static FileEntry File { get; set; }

        public static void RenameThisFile(string newName)
        {
            // Keeps the entry's folder and swaps the last segment. Backslashes from Path.Combine
            // on Windows are turned back into '/', e.g. /src/Foo/a.txt with b.txt becomes
            // /src/Foo/b.txt.
            var newFullName = Path.Combine(Path.GetDirectoryName(File.Name) ?? string.Empty, newName).Replace('\\', '/');
            File.SetName(newFullName);
        }

        public static void DeleteThisFile()
        {
            // Only removes the entry from the list; the null-conditional makes it a no-op when no
            // list is set.
            Files?.Remove(File);
        }

        public static void DeleteThisDirectory()
        {
            // The prefix is the current entry's folder with a trailing slash, e.g. /src/Web/ for
            // /src/Web/.templating. Every entry under it, including the current one, is removed,
            // and then the folder's own entry, which is stored without the slash.
            var filePrefix = File.Name.Left(File.Name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);
            Files.RemoveAll(x => x.Name.StartsWith(filePrefix));

            var directoryName = filePrefix.RemovePostFix("/");
            Files.RemoveAll(x => x.IsDirectory && x.Name == directoryName);
        }

        public static void RenameThisDirectory(string newName)
        {
            var directory = File.Name.Left(File.Name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);

            // Splitting /src/Web/ gives four parts; fewer than three means the entry sits at the
            // root, e.g. /.templating, and the root is never renamed.
            if (directory.Split("/").Length < 3)
            {
                return;
            }

            foreach (var item in Files.Where(x => x.Name.StartsWith(directory)))
            {
                var relative = item.Name.RemovePreFix(directory);
                // Drops the old folder segment and the trailing empty part, e.g. with /src/Web/
                // and Api, /src/Web/x.cs becomes /src/Api/x.cs.
                var newItemName = (directory
                                      .Split("/")
                                      .SkipLast(2)
                                      .JoinAsString("/")
                                      .EnsureEndsWith('/') +
                                  newName).EnsureEndsWith('/') +
                                  relative;
                
                item.SetName(newItemName);
            }

            // The old folder entry, /src/Web, does not start with /src/Web/, so the loop leaves it
            // and it is removed here.
            Files.RemoveAll(x => x.IsDirectory && x.Name == directory.RemovePostFix("/"));
        }
    }
}
