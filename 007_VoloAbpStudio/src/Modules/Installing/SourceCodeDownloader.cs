/*
 * Fetches a module's source archive from a NuGet-backed store, extracts it into a target folder,
 * then post-processes the extracted projects. Every .csproj gets an assembly version and a
 * copy-local-lock-file setting. When the license settings hold a non-blank Id, every .abpmdl gets
 * that Id recorded as the creator.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modifying;
using Volo.Abp.Studio.Nuget;

namespace Volo.Abp.Studio.Modules.Installing;

public class SourceCodeDownloader : ISourceCodeDownloader, ITransientDependency
{
    private readonly INugetSourceCodeStore _nugetSourceCodeStore;
    private readonly IModuleFileManager _moduleFileManager;
    private readonly LicenseAppSettingsHelper _licenseAppSettingsHelper;
    private readonly ICsprojFileManager _csprojFileManager;

    public SourceCodeDownloader(
        INugetSourceCodeStore nugetSourceCodeStore,
        IModuleFileManager moduleFileManager,
        LicenseAppSettingsHelper licenseAppSettingsHelper,
        ICsprojFileManager csprojFileManager)
    {
        _nugetSourceCodeStore = nugetSourceCodeStore;
        _moduleFileManager = moduleFileManager;
        _licenseAppSettingsHelper = licenseAppSettingsHelper;
        _csprojFileManager = csprojFileManager;
    }

    public async Task DownloadSourceCodeAsync(
        string moduleName,
        string targetFolder,
        string version = null,
        bool includeNightly = false)
    {
        Check.NotNull(moduleName, nameof(moduleName));
        Check.NotNull(targetFolder, nameof(targetFolder));

        // Any failure while fetching or extracting is rethrown as an AbpStudioException at
        // Information log level, carrying the module name.
        try
        {
            var downloadedSourceCodePath =
                await _nugetSourceCodeStore.GetSourceCodePathAsync(moduleName, version, includeNightly);

            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
            }

            // ExtractToDirectory throws if a file being extracted already exists in the folder,
            // and that failure lands in the catch below.
            ZipFile.ExtractToDirectory(downloadedSourceCodePath, targetFolder);
        }
        catch (Exception)
        {
            throw new AbpStudioException("AbpStudio:DownloadingSourceCodeFailed", null, null, null, LogLevel.Information)
                .WithData("ModuleName", moduleName);
        }

        // Post-processing runs outside the try, so its failures propagate without being wrapped.
        // version may be null here and is passed through unchanged.
        await AddAssemblyVersionsAsync(targetFolder, version);

        await AddCreatorUserInfoAsync(targetFolder);
    }

    private async Task AddCreatorUserInfoAsync(string targetFolder)
    {
        var licenseInfo = _licenseAppSettingsHelper.GetAppSettingValues();

        // Without a usable Id, the .abpmdl files are left unchanged.
        if (!licenseInfo.ContainsKey("Id") || licenseInfo["Id"].IsNullOrWhiteSpace())
        {
            return;
        }

        // The recursive search reaches module files in nested folders of the extracted tree.
        var moduleAbpmdlPaths = Directory.GetFiles(targetFolder,"*.abpmdl", SearchOption.AllDirectories);

        foreach (var moduleAbpmdlPath in moduleAbpmdlPaths)
        {
            await _moduleFileManager.AddFakeCreatorUserIdAsync(moduleAbpmdlPath, licenseInfo["Id"]);
        }
    }

    private async Task AddAssemblyVersionsAsync(string targetFolder, string version)
    {
        var csProjFiles = Directory.GetFiles(targetFolder, "*.csproj", SearchOption.AllDirectories);

        foreach (var csProjFile in csProjFiles)
        {
            await _csprojFileManager.AddAssemblyVersionAsync(csProjFile, version);
            // Both edits are applied to each project file in turn.
            await _csprojFileManager.AddCopyLocalLockFileAssembliesAsync(csProjFile);
        }
    }
}
