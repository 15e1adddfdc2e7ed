/*
 * Base for pipeline steps that look into an existing solution on disk. GetPackagesInSolutionAsync
 * loads the solution info and then each module's info to list package file paths. The other
 * helpers build on that list: collecting appsettings.json files under the package directories,
 * parsing them into JObjects, or finding one package by name. File access goes through the
 * IFileSystem taken from the context's service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public abstract class ModuleIntegrationStepBase : SolutionBuildPipelineStep
{
    protected async Task<List<JObject>> GetAppSettingsFilesAsJObjectInSolutionAsync(
        SolutionBuildPipelineContext context, string solutionPath)
    {
        var result = new List<JObject>();
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();
        var appSettings = await GetAppSettingsFilesInSolutionAsync(context, solutionPath);

        foreach (var appSetting in appSettings)
        {
            var text = await fileSystem.File.ReadAllTextAsync(appSetting);
            // JObject.Parse throws on invalid JSON, so one malformed file stops the calling step.
            result.Add(JObject.Parse(text));
        }

        return result;
    }

    protected async Task<List<string>> GetAppSettingsFilesInSolutionAsync(SolutionBuildPipelineContext context,
        string solutionPath)
    {
        var appSettingsFiles = new List<string>();
        var fileSystem = context.ServiceProvider.GetRequiredService<IFileSystem>();

        var packages = await GetPackagesInSolutionAsync(context, solutionPath);

        foreach (var package in packages)
        {
            // Searches the package file's directory and all its subdirectories for files named
            // appsettings.json.
            appSettingsFiles.AddRange(fileSystem.Directory.GetFiles(fileSystem.Path.GetDirectoryName(package),
                "appsettings.json",
                SearchOption.AllDirectories
            ));
        }

        return appSettingsFiles;
    }

    protected async Task<string> FindPackageInSolutionAsync(SolutionBuildPipelineContext context,
        string solutionPath, string packageName)
    {
        var packages = await GetPackagesInSolutionAsync(context, solutionPath);

        // Compares the file name without ".abppkg" using case-sensitive Equals. For example,
        // ".../Acme.Web/Acme.Web.abppkg" matches "Acme.Web". Returns null when no package matches.
        return packages.FirstOrDefault(x => Path.GetFileName(x)
            .RemovePostFix(".abppkg")
            .Equals(packageName));
    }

    protected async Task<List<string>> GetPackagesInSolutionAsync(SolutionBuildPipelineContext context,
        string solutionPath)
    {
        var packages = new List<string>();

        var solutionInfoLoader = context.ServiceProvider.GetRequiredService<SolutionInfoLoader>();
        var moduleInfoLoader = context.ServiceProvider.GetRequiredService<ModuleInfoLoader>();

        var solutionInfo = await solutionInfoLoader.LoadAsync(solutionPath);

        foreach (var module in solutionInfo.Modules)
        {
            // Each module's info is loaded from its own path, one after another, and its package
            // paths are appended in order.
            var moduleInfo = await moduleInfoLoader.LoadAsync(module.Value.Path);

            packages.AddRange(moduleInfo.Packages.Select(x => x.Value.Path));
        }

        return packages;
    }
}
