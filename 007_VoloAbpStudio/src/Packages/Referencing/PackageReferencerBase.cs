/*
 * Base for referencers that link one package into another: subclasses implement BuildAsync and
 * combine the helpers here. Every service property resolves from CachedServiceProvider on each
 * access, so that property must be assigned before any helper runs. The helpers add a .csproj
 * project reference, add a dependency to the target's ABP module class file, and queue the abp
 * install-libs command as a background task.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using CliWrap;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli.Bundling;
using Volo.Abp.Cli.LIbs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Packages.Analyzing;
using Volo.Abp.Studio.Packages.Modifying;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Packages.Referencing;

public abstract class PackageReferencerBase : IPackageReferencer, ITransientDependency
{
    protected ICsprojFileManager CsprojFileManager => CachedServiceProvider.GetRequiredService<ICsprojFileManager>();
    protected IAppSettingsFileManager AppSettingsFileManager => CachedServiceProvider.GetRequiredService<IAppSettingsFileManager>();
    protected IFileSystem FileSystem => CachedServiceProvider.GetRequiredService<IFileSystem>();
    protected IAnalyzeLoader AnalyzeLoader => CachedServiceProvider.GetRequiredService<IAnalyzeLoader>();

    protected IAbpModuleFileManager AbpModuleFileManager => CachedServiceProvider.GetRequiredService<IAbpModuleFileManager>();
    protected IInstallLibsService InstallLibsService => CachedServiceProvider.GetRequiredService<IInstallLibsService>();
    protected IAsyncTaskService AsyncTaskService => CachedServiceProvider.GetRequiredService<IAsyncTaskService>();
    protected IBundlingService BundlingService => CachedServiceProvider.GetRequiredService<IBundlingService>();
    public ICachedServiceProvider CachedServiceProvider { get; set; }

    public abstract Task BuildAsync(PackageReferencerContext context);

    /// <summary>
    /// Replace swaps every occurrence, so C:/src/Acme.Web.abppkg becomes C:/src/Acme.Web.csproj.
    /// </summary>
    protected async Task AddReferenceToProjectFile(string targetPackage, string referencePackage)
    {
        var projectFileTargetPackage = targetPackage.Replace(".abppkg", ".csproj");
        var referenceCsprojPath = referencePackage.Replace(".abppkg", ".csproj");
        await CsprojFileManager.AddProjectReferenceAsync(projectFileTargetPackage, referenceCsprojPath);
    }

    /// <summary>
    /// Returns without changes when either module file is missing; otherwise the referenced
    /// module's namespaced name is added to the target module's dependencies.
    /// </summary>
    protected async Task AddDependencyToAbpModuleFile(string targetPackage, string referencePackage)
    {
        var abpModuleFileToAddReference = FindAbpModuleOfPackage(targetPackage);
        var abpModuleFileToDependOn = FindAbpModuleOfPackage(referencePackage);
        if (abpModuleFileToAddReference == null || abpModuleFileToDependOn == null)
        {
            return;
        }

        var abpModuleNameToDependOnWithNamespace = await AbpModuleFileManager.ExtractModuleNameWithNamespace(abpModuleFileToDependOn);
        await AbpModuleFileManager.AddDependencyAsync(abpModuleFileToAddReference, abpModuleNameToDependOnWithNamespace);
    }

    /// <summary>
    /// The command is wrapped in a task handed to AsyncTaskService rather than awaited here, and
    /// validation is off, so a nonzero exit code does not throw.
    /// </summary>
    protected async Task RunInstallLibsAsync(string directory)
    {
        await AsyncTaskService.AddTaskAsync(new AsyncTask
        {
            Definition = "Installing client side libraries",
            Task = async () =>
            {
                await CliWrap.Cli.Wrap("abp")
                    .WithArguments("install-libs")
                    .WithWorkingDirectory(directory)
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteAsync();
            }
        }, "The solution is being prepared before first run in the background tasks");
    }

    /// <summary>
    /// Takes the first *Module.cs directly in the package directory, else the first anywhere
    /// beneath it; the order of several matches is not guaranteed, and the path must have a
    /// directory part.
    /// </summary>
    private string? FindAbpModuleOfPackage(string packagePath)
    {
        var directory = FileSystem.Path.GetDirectoryName(packagePath);
        return FileSystem.Directory.GetFiles(directory!, "*Module.cs", System.IO.SearchOption.TopDirectoryOnly)
            .FirstOrDefault() ?? FileSystem.Directory.GetFiles(directory!, "*Module.cs", System.IO.SearchOption.AllDirectories)
            .FirstOrDefault();
    }
}
