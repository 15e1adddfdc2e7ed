/*
 * Service for managing the extensions list. The create, update and delete methods require their
 * string arguments to be non-empty, pick LocalSolution or NuGet as the source type, and pass the
 * work to ExtensionFileManager. GetExtensionsThatRequireUpdatesAsync takes the NuGet extensions
 * from StudioExtensionLoader and skips any whose standard assembly is not loaded. It then compares
 * each installed version with the latest one reported by NugetPackageManager. A failed lookup for
 * one extension is logged, and the scan continues with the next.
 */
using Microsoft.Extensions.Logging;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Volo.Abp.Studio.NuGet;
using Volo.Abp.Studio.Nuget;
using Volo.Abp.Studio.Collections;
using Volo.Abp.Threading;
namespace Volo.Abp.Studio.Extensions;
public class ExtensionManager : StudioDomainServiceBase, IExtensionManager
{
    private readonly ExtensionFileManager _extensionFileManager;
    private readonly NugetPackageManager _nugetPackageManager;
    private readonly ILogger<ExtensionManager> _logger;
    public ExtensionManager(ExtensionFileManager extensionFileManager, NugetPackageManager nugetPackageManager, ILogger<ExtensionManager> logger)
    {
        _extensionFileManager = extensionFileManager;
        _nugetPackageManager = nugetPackageManager;
        _logger = logger;
    }
    public async Task CreateLocalExtensionAsync(string name, string solutionPath)
    {
        Check.NotNullOrWhiteSpace(name, nameof(name));
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        await _extensionFileManager.AddAsync(StudioExtensionSourceType.LocalSolution, name, solutionPath: solutionPath);
    }
    public async Task CreateRemoteExtensionAsync(string name, string version)
    {
        Check.NotNullOrWhiteSpace(name, nameof(name));
        Check.NotNullOrWhiteSpace(version, nameof(version));
        await _extensionFileManager.AddAsync(StudioExtensionSourceType.NuGet, name, version);
    }
    public async Task UpdateLocalExtensionAsync(string oldName, string name, string solutionPath)
    {
        Check.NotNullOrWhiteSpace(oldName, nameof(oldName));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        Check.NotNullOrWhiteSpace(solutionPath, nameof(solutionPath));
        await _extensionFileManager.UpdateAsync(StudioExtensionSourceType.LocalSolution, oldName, name, version: null, solutionPath: solutionPath);
    }
    public async Task UpdateRemoteExtensionAsync(string oldName, string name, string version)
    {
        Check.NotNullOrWhiteSpace(oldName, nameof(oldName));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        Check.NotNullOrWhiteSpace(version, nameof(version));
        await _extensionFileManager.UpdateAsync(StudioExtensionSourceType.NuGet, oldName, name, version, null);
    }
    public async Task DeleteExtensionAsync(string name)
    {
        Check.NotNullOrWhiteSpace(name, nameof(name));
        await _extensionFileManager.DeleteAsync(name);
    }
    public async Task<IList<ExtensionWithNewVersionInfo>> GetExtensionsThatRequireUpdatesAsync()
    {
        var result = new List<ExtensionWithNewVersionInfo>();
        var extensions = StudioExtensionLoader.GetExtensions()
            .Where(x => x.Type == StudioExtensionSourceType.NuGet);
        // The skip test below is a substring match: an extension is skipped when its name appears
        // anywhere inside the file name of a standard assembly that is not loaded.
        foreach (var extension in extensions)
        {
            // Ignore if not loaded
            if (GetNotLoadedDefaultExtensionAssemblyNames().Any(x => x.Contains(extension.Name)))
            {
                continue;
            }
            // SemanticVersion.Parse throws on a malformed string. It runs outside the try block,
            // so that exception leaves the whole method instead of being logged.
            var installedVersion = SemanticVersion.Parse(extension.GetPropertyOrException("Version"));
            try
            {
                var latestVersion = await _nugetPackageManager.FindLatestVersionAsync(extension.Name);
                // When the lookup gives no version, the extension is skipped.
                if (latestVersion == null)
                {
                    continue;
                }
                // Only strictly newer versions are reported, using semantic-version order. For
                // example, installed 1.2.0 against latest 1.10.0 is reported because 10 > 2, while
                // equal versions are not.
                if (installedVersion < latestVersion)
                {
                    result.Add(new ExtensionWithNewVersionInfo
                    {
                        Name = extension.Name,
                        InstalledVersion = installedVersion.ToString(),
                        LatestVersion = latestVersion.ToString()
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }
        return result;
    }
    public IList<string> GetNotLoadedDefaultExtensionAssemblyNames()
    {
        var result = new List<string>();
        foreach (var assemblyName in ExtensionConsts.GetStandardExtensionAssemblies)
        {
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), assemblyName);
            // A standard assembly counts as loaded when any assembly in the default load context
            // has a Location containing its file name. The path built next to the entry assembly
            // is used only in the warning.
            var isLoaded = AssemblyLoadContext.Default.Assemblies.Any(x => x.Location.Contains(assemblyName));
            if (!isLoaded)
            {
                _logger.LogWarning($"Extension '{assemblyName}' is not loaded! Path: {path}.");
                result.Add(assemblyName);
            }
        }
        return result;
    }
}
