/*
 * Builds a ModuleInfo from a module JSON document, either read from a file path through the base
 * class's JSON reading or parsed from supplied text. Both public entry points first create the
 * ModuleInfo with the given path. They then pass the root JSON object through one fixed sequence
 * that fills folders, packages, imports, template, local ABP path and analyzing options. Package
 * and relative import paths are resolved against the directory of that module path. A package
 * entry that is not an object or has no path raises AbpStudioException naming the module path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Studio.Analyzing;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Json;

namespace Volo.Abp.Studio.Modules;

public class ModuleInfoLoader : JsonFileManagerBase, IModuleInfoLoader, ITransientDependency
{
    /// <summary>
    /// Validates the path and reads the file's root JSON object, then hands off to the shared
    /// loading sequence. The same path is both the file that is read and the anchor for relative
    /// package and import paths.
    /// </summary>
    public async Task<ModuleInfo> LoadAsync(string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));
        
        var moduleInfo = new ModuleInfo(path);

        var rootJObject = await GetJsonObjectAsync(path);

        return LoadModuleInfo(path, moduleInfo, rootJObject);
    }

    /// <summary>
    /// Each loader changes the passed ModuleInfo in place. The analyzing options are read last from
    /// the same root object and may come back null.
    /// </summary>
    private ModuleInfo LoadModuleInfo(string path, ModuleInfo moduleInfo, JObject rootJObject)
    {
        LoadFolders(moduleInfo, rootJObject);
        LoadPackages(moduleInfo, rootJObject);
        LoadImports(moduleInfo, rootJObject);
        LoadOtherProperties(moduleInfo, rootJObject);
        moduleInfo.AnalyzingOptions = AnalyzeOptionReadingHelper.GetAnalyzingOptionOrNull(rootJObject, path);
        return moduleInfo;
    }

    private void LoadFolders(ModuleInfo moduleInfo, JObject rootJObject)
    {
        // A missing or non-object folders section gives null, which the recursion treats as having
        // no folders, so moduleInfo.Folders stays empty.
        var foldersJObject = rootJObject["folders"] as JObject;
        CreateFolderInfoRecursively(foldersJObject, moduleInfo.Folders);
    }

    /// <summary>
    /// Walks nested items objects depth-first. For {"items":{"a":{"items":{"b":{}}}}} it adds a
    /// under the root and b under a. A child whose value is not an object is still added, as an
    /// empty folder.
    /// </summary>
    private void CreateFolderInfoRecursively(JObject? root, ModuleFolderInfo folder)
    {
        if (root == null || !root.ContainsKey("items"))
        {
            return;
        }
    
        var itemsObject = root["items"] as JObject;
        if (itemsObject == null)
        {
            return;
        }
    
        foreach (var property in itemsObject.Properties())
        {
            var childFolder = new ModuleFolderInfo();
            folder.Items.Add(property.Name, childFolder);

            CreateFolderInfoRecursively(property.Value as JObject, childFolder);
        }
    }
        
    private void LoadPackages(ModuleInfo moduleInfo, JObject rootJObject)
    {
        var packagesJObject = rootJObject["packages"] as JObject;
        // The directory is computed before the null check; the null-forgiving operator assumes the
        // module path has a directory part.
        var moduleDirectory = FileSystem.Path.GetDirectoryName(moduleInfo.Path)!;
        if (packagesJObject == null)
        {
            return;
        }

        foreach (var packageProperty in packagesJObject.Properties())
        {
            // Every package entry must be an object, so a string or array value fails the whole
            // load instead of being skipped.
            if (packageProperty.Value is not JObject packageObject)
            {
                throw new AbpStudioException(
                    message: $"Module JSON file is not well formatted. Module: {moduleInfo.Path}. Package section could not be read: {packageProperty.Name}"
                );
            }

            // Value.ToString() turns a JSON null into an empty string, so only an absent path
            // property reaches the null check. The folder stays null when absent, which means the
            // package sits at the module root.
            var path = packageObject.Property("path")?.Value.ToString();
            var folder = packageObject.Property("folder")?.Value.ToString();

            if (path == null)
            {
                throw new AbpStudioException(
                    message: $"Module JSON file is not well formatted. Module: {moduleInfo.Path}. Package should contain a 'path' value: {packageProperty.Name}"
                );
            }

            path = PathHelper.Normalize(path);
            // Rooted paths are kept as written and relative ones are joined to the module
            // directory. For example, pkg/Acme.abppkg in /src/m.abpmdl becomes
            // /src/pkg/Acme.abppkg. Unlike imports, no full-path resolution is applied here, so
            // '..' segments remain in the stored path.
            var packageInfo = new ModulePackageInfo(
                FileSystem.Path.IsPathRooted(path) ? path : FileSystem.Path.Combine(moduleDirectory, path),
                folder);
            moduleInfo.Packages.Add(packageProperty.Name, packageInfo);
        }
    }

    private void LoadImports(ModuleInfo moduleInfo, JObject rootJObject)
    {
        var importsJObject = rootJObject["imports"] as JObject;
        List<ModuleImportInfo> imports = new List<ModuleImportInfo>();

        if (importsJObject == null)
        {
            return;
        }

        var importsProperties = importsJObject.Properties();
        var moduleDirectory = FileSystem.Path.GetDirectoryName(moduleInfo.Path)!;

        foreach (var importProperty in importsProperties)
        {
            var name = importProperty.Name;
            // An import whose value is not an object gets a null path, a null version and
            // isInstalled false, so it is kept as a name-only import.
            var path = (importProperty.Value as JObject)?.Property("path")?.Value.ToString();
            var version = (importProperty.Value as JObject)?.Property("version")?.Value.ToString();
            // Convert.ToBoolean accepts only "True" or "False" in any case, so other text in
            // isInstalled throws FormatException. A JSON true becomes "True" through ToString.
            var isInstalled = Convert.ToBoolean((importProperty.Value as JObject)?.Property("isInstalled")?.Value.ToString() ?? "false");
            
            // With no path, the import is identified by module name and version alone.
            if (path == null)
            {
                imports.Add(new ModuleImportInfo(
                    path: null,
                    moduleName: name,
                    version: version,
                    isInstalled: isInstalled
                ));
            }
            else
            {
                // Values starting with http in any case are kept verbatim. Local relative paths
                // are normalized and resolved to an absolute path, which collapses '..' segments.
                if (!path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    path = PathHelper.Normalize(path);
                    if (!FileSystem.Path.IsPathRooted(path))
                    {
                        path = Path.GetFullPath(FileSystem.Path.Combine(moduleDirectory, path));
                    }
                }
                
                imports.Add(new ModuleImportInfo(
                    path: path,
                    moduleName: name,
                    version: version,
                    isInstalled: isInstalled
                ));
            }
        }

        moduleInfo.Imports.AddRange(imports);
    }

    private void LoadOtherProperties(ModuleInfo moduleInfo, JObject rootJObject)
    {
        // Absent properties leave Template and LocalAbpPath null.
        moduleInfo.Template = rootJObject.Property("template")?.Value.ToString();
        moduleInfo.LocalAbpPath = rootJObject.Property("localAbpPath")?.Value.ToString();
    }

    /// <summary>
    /// Runs the same sequence as LoadAsync but from in-memory text, so no file is read, although
    /// the path still anchors relative paths.
    /// </summary>
    public async Task<ModuleInfo> LoadFromContentAsync(string path, string content)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));
        Check.NotNullOrWhiteSpace(content, nameof(content));
        
        var moduleInfo = new ModuleInfo(path);

        // Any failure inside parsing or loading is replaced by a generic not-well-formatted
        // exception naming only the module path. This includes the package format errors thrown by
        // LoadPackages.
        try
        {
            var rootJObject = JObject.Parse(content);
            return LoadModuleInfo(path, moduleInfo, rootJObject);
        }
        catch (Exception e)
        {
            throw new AbpStudioException(
                message: $"Module JSON file is not well formatted. Module: {moduleInfo.Path}."
            );
        }
    }
}
