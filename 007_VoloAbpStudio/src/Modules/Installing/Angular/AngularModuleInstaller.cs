/*
 * Installs Angular packages described by a JSON configuration into an Angular application folder,
 * and reports whether they are already there. InstallAsync parses the configuration through
 * GetPackagesAsync and runs npm install for each package. It then edits every app.config.ts and
 * app.routes.ts in the app as plain text, and finally maps tsconfig.json path aliases when a
 * reference module path is given. The two IsInstalled checks parse the same configuration and
 * inspect package.json or tsconfig.json without writing anything. File reads, writes and searches
 * go through the injected IFileSystem, while npm runs as an external PowerShell process.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CliWrap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Json;

namespace Volo.Abp.Studio.Modules.Installing.Angular;

public class AngularModuleInstaller : IAngularModuleInstaller, ITransientDependency
{
    private static readonly Regex SafeNpmPackageNameRegex =
        new(@"^(@[a-z0-9\-~][a-z0-9\-._~]*/)?[a-z0-9\-~][a-z0-9\-._~]*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// A version may contain only letters, digits and . - + ~ ^, so "8.1.0" or "^8.1.0" pass and a
    /// range such as "&gt;=8 &lt;9" fails.
    /// </summary>
    private static readonly Regex SafeNpmVersionRegex = new(@"^[0-9A-Za-z.\-+~^]+$");

    public IFileSystem FileSystem { get; }

    public AngularModuleInstaller(
        IFileSystem fileSystem)
    {
        FileSystem = fileSystem;
    }

    /// <summary>
    /// The steps run strictly one after another, and nothing is undone if a later step throws.
    /// version only affects npm install, and referenceModulePath only affects the tsconfig step.
    /// </summary>
    public async Task InstallAsync(string targetAngularFolder, string moduleAngularConfigurationJson, string version = null,
        string referenceModulePath = null)
    {
        var packages = await GetPackagesAsync(moduleAngularConfigurationJson);
        // A null result covers both a missing "packages" key and any parse failure, so invalid
        // JSON installs nothing and raises no error.
        if (packages == null || packages.Count == 0)
        {
            return;
        };

        await InstallPackagesAsync(targetAngularFolder, packages, version);
        
        // The source edits run whatever the npm outcome was, because InstallPackagesAsync does not
        // report npm failures.
        await AdjustAppModulesAsync(targetAngularFolder, packages);
        await AdjustAppRoutingModulesAsync(targetAngularFolder, packages);
        await AdjustTsJsonAsync(targetAngularFolder, packages, referenceModulePath);
    }

    /// <summary>
    /// Each configured alias is written under compilerOptions.paths, pointing at source paths that
    /// lie next to the reference module file and are rewritten relative to tsconfig.json. The
    /// method does nothing without a reference path or without a tsconfig.json in the target
    /// folder.
    /// </summary>
    private async Task AdjustTsJsonAsync(string targetAngularFolder, List<AngularModuleConfiguration> packages, string referenceModulePath = null)
    {
        if (referenceModulePath == null)
        {
            return;
        }
        
        var tsConfigJsonFile = FileSystem.Path.Combine(targetAngularFolder, "tsconfig.json");
        if (!FileSystem.File.Exists(tsConfigJsonFile))
        {
            return;
        }

        var tsConfigJson =JObject.Parse(await FileSystem.File.ReadAllTextAsync(tsConfigJsonFile)); 

        var compilerOptions = tsConfigJson.GetOrCreateProperty("compilerOptions");
        var paths = compilerOptions.GetOrCreateProperty("paths");

        foreach (var package in packages)
        {
            if (package.tsJsonPathRecordConfigurations != null)
            {
                foreach (var tsJsonPathRecordConfiguration in package.tsJsonPathRecordConfigurations)
                {
                    // Parsing turns a missing alias name into an empty string, and such records
                    // are skipped here.
                    if (tsJsonPathRecordConfiguration.Name.IsNullOrEmpty())
                    {
                        continue;
                    }
                    var pathArray = new JArray();
                    foreach (var path in tsJsonPathRecordConfiguration.Paths)
                    {
                        // Example: with referenceModulePath "/repo/modules/Foo/Foo.abpmdl" and
                        // path "angular/projects/foo/src/public-api.ts", the combined path is
                        // "/repo/modules/Foo/angular/projects/foo/src/public-api.ts". PathHelper
                        // then expresses that path relative to tsconfig.json.
                        var relativePath = PathHelper.GetRelativePath(tsConfigJsonFile, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(referenceModulePath), path), true);
                        pathArray.Add(relativePath);
                    }
                    // Assigning by key replaces any existing entry for the alias instead of
                    // merging with it, so running again leaves one entry.
                    paths[tsJsonPathRecordConfiguration.Name] = pathArray;
                }
            }
        }
        
        // The whole document is re-serialized with indentation, so the file's previous layout and
        // spacing are not kept.
        await FileSystem.File.WriteAllTextAsync(tsConfigJsonFile, tsConfigJson.ToString(Formatting.Indented));
    }

    /// <summary>
    /// Returns true if at least one configured package name appears in package.json. It also
    /// returns true when the configuration yields no packages. It returns false when package.json
    /// is missing.
    /// </summary>
    public async Task<bool> IsInstalledRemotelyAsync(string targetAngularFolder, string moduleAngularConfigurationJson)
    {
        var packages = await GetPackagesAsync(moduleAngularConfigurationJson);
        if (packages == null || packages.Count == 0)
        {
            return true;
        };
        
        var packageJsonFile = FileSystem.Path.Combine(targetAngularFolder, "package.json");
        if (!FileSystem.File.Exists(packageJsonFile))
        {
            return false;
        }

        var packageJson = await FileSystem.File.ReadAllTextAsync(packageJsonFile);
        foreach (var package in packages)
        {
            if (package.Name.IsNullOrEmpty())
            {
                continue;
            }
            // This searches the raw text and does not parse JSON. The name must appear inside
            // double quotes, optionally padded with whitespace, and its dots and slashes are
            // escaped. For example, "@abp/ng.core" matches as a dependency key but also as any
            // other quoted string with exactly that text.
            if (Regex.IsMatch(packageJson, "\"\\s*" + package.Name.Replace(".", "\\.").Replace("/", "\\/") + "\\s*\""))
            {
                return true; 
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true if any configured alias already exists under compilerOptions.paths, and also
    /// when the configuration yields no packages. It returns false when tsconfig.json is missing or
    /// when no package defines aliases.
    /// </summary>
    public async Task<bool> IsInstalledLocallyAsync(string targetAngularFolder, string moduleAngularConfigurationJson)
    {
        var packages = await GetPackagesAsync(moduleAngularConfigurationJson);
        if (packages == null || packages.Count == 0)
        {
            return true;
        };
        
        var tsConfigJsonFile = FileSystem.Path.Combine(targetAngularFolder, "tsconfig.json");
        if (!FileSystem.File.Exists(tsConfigJsonFile))
        {
            return false;
        }

        var tsConfigJson = await FileSystem.File.ReadAllTextAsync(tsConfigJsonFile);
        foreach (var package in packages)
        {
            if (package.tsJsonPathRecordConfigurations != null && package.tsJsonPathRecordConfigurations.Count != 0)
            {
                foreach (var tsJsonPathRecordConfiguration in package.tsJsonPathRecordConfigurations)
                {
                    var tsConfigJObject = JObject.Parse(tsConfigJson);
                    // The null-conditional indexers turn a missing compilerOptions or paths
                    // section into "not found". Text that is not valid JSON makes JObject.Parse
                    // throw out of this method.
                    if (tsConfigJObject["compilerOptions"]?["paths"]?[tsJsonPathRecordConfiguration.Name] != null)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Every app.routes.ts found at any depth is edited, and the method returns quietly if none
    /// exists.
    /// </summary>
    private async Task AdjustAppRoutingModulesAsync(string targetAngularFolder, List<AngularModuleConfiguration> packages)
    {
        // When a src subfolder exists, the recursive search stays inside it and skips siblings
        // such as node_modules; otherwise the whole target folder is searched.
        if (FileSystem.Directory.Exists(FileSystem.Path.Combine(targetAngularFolder, "src")))
        {
            targetAngularFolder = FileSystem.Path.Combine(targetAngularFolder, "src");
        }
        var appRoutingModuleFiles =
            FileSystem.Directory.GetFiles(targetAngularFolder, "app.routes.ts", SearchOption.AllDirectories)
                .ToList();

        if (appRoutingModuleFiles.Count == 0)
        {
            return;
        }
            
        foreach (var appRoutingModuleFile in appRoutingModuleFiles)
        {
            await AdjustAppRoutingModuleAsync(appRoutingModuleFile, packages);
        }
    }
        
    /// <summary>
    /// Mirrors the routing search but targets every app.config.ts file.
    /// </summary>
    private async Task AdjustAppModulesAsync(string targetAngularFolder, List<AngularModuleConfiguration> packages)
    {
        if (FileSystem.Directory.Exists(FileSystem.Path.Combine(targetAngularFolder, "src")))
        {
            targetAngularFolder = FileSystem.Path.Combine(targetAngularFolder, "src");
        }
        var appModuleFiles = 
            FileSystem.Directory.GetFiles(targetAngularFolder, "app.config.ts", SearchOption.AllDirectories)
            .ToList();

        if (appModuleFiles.Count == 0)
        {
            return;
        }
            
        foreach (var appModuleFile in appModuleFiles)
        {
            await AdjustAppModuleAsync(appModuleFile, packages);
        }
    }

    /// <summary>
    /// The file is read once, every package's changes are applied to the text in memory, and the
    /// file is written back once at the end, even if nothing changed.
    /// </summary>
    private async Task AdjustAppRoutingModuleAsync(string appRoutingModuleFile, List<AngularModuleConfiguration> packages)
    {
        var appRoutingModuleContent = await FileSystem.File.ReadAllTextAsync(appRoutingModuleFile);
        foreach (var package in packages)
        {
            if (package.AppRoutingModuleConfiguration != null)
            {
                foreach (var importConfiguration in package.AppRoutingModuleConfiguration.Imports)
                {
                    // An import entry with no names is skipped completely, including its
                    // namespace.
                    if (importConfiguration.Names.Count != 0)
                    {
                        foreach (var importName in importConfiguration.Names)
                        {
                            // The pattern finds an import whose brace list contains the name on
                            // the same line as the "{", because ".*" stops at line ends, and the
                            // match runs up to just before "}". Example: in "import { A, Foo }
                            // from 'x';" with name Foo, the match is "import { A, Foo ". Splitting
                            // on "{" and "," gives " A" and " Foo ", and only " A" is kept. The
                            // result is "import {  A " followed by the untouched "} from 'x';".
                            appRoutingModuleContent = Regex.Replace(appRoutingModuleContent, "import\\s*\\{.*" + importName + "[^\\}]*", match =>
                            {
                                var matchContent = match.ToString().Split("{");
                                
                                if (matchContent.Length < 2)
                                {
                                    return match.ToString();
                                }

                                var matchModules = matchContent[1].Split(",");

                                // Entries are compared after trimming but keep their original
                                // spacing, and the trailing space keeps the remaining "}" apart
                                // from the last name.
                                return "import { " + matchModules.Where(x => x.Trim() != importName).JoinAsString(", ") + " ";
                            });
                        }

                        // Names ["A","B"] with namespace "x" give "import { A, B } from 'x';".
                        // This statement is placed above the first line unless that exact text
                        // already appears in the content.
                        var importStatement = $"import {{ {string.Join(", ", importConfiguration.Names)} }} from '{importConfiguration.Namespace}';";
                        if (!appRoutingModuleContent.Contains(importStatement))
                        {
                            appRoutingModuleContent = importStatement + Environment.NewLine + appRoutingModuleContent;
                        }
                    }
                }

                // Each route is inserted as raw TypeScript right after the "[" of every "Routes =
                // [" assignment. As a result, several routes end up in reverse order: r1 then r2
                // yield "[r2,\n  r1,\n  ...". The code does not look for an existing copy of a
                // route before inserting it.
                foreach (var route in package.AppRoutingModuleConfiguration.Routes)
                {
                    appRoutingModuleContent = Regex.Replace(appRoutingModuleContent, "Routes\\s*=\\s*\\[\\s*", match =>
                        match + route + "," + Environment.NewLine + "  ");
                }
            }
        }
        
        await FileSystem.File.WriteAllTextAsync(appRoutingModuleFile, appRoutingModuleContent);
    }
    
    /// <summary>
    /// Handles imports in the same way as the routing file, then inserts provider expressions into
    /// the providers array.
    /// </summary>
    private async Task AdjustAppModuleAsync(string appModuleFile, List<AngularModuleConfiguration> packages)
    {
        var appModuleContent = await FileSystem.File.ReadAllTextAsync(appModuleFile);
        foreach (var package in packages)
        {
            if (package.AppModuleConfiguration != null)
            {
                foreach (var importConfiguration in package.AppModuleConfiguration.Imports)
                {
                    if (importConfiguration.Names.Count != 0)
                    {
                        foreach (var importName in importConfiguration.Names)
                        {
                            appModuleContent = Regex.Replace(appModuleContent, "import\\s*\\{.*" + importName + "[^\\}]*", match =>
                            {
                                var matchContent = match.ToString().Split("{");
                                
                                if (matchContent.Length < 2)
                                {
                                    return match.ToString();
                                }

                                var matchModules = matchContent[1].Split(",");

                                return "import { " + matchModules.Where(x => x.Trim() != importName).JoinAsString(", ") + " ";
                            });
                        }

                        var importStatement = $"import {{ {string.Join(", ", importConfiguration.Names)} }} from '{importConfiguration.Namespace}';";
                        if (!appModuleContent.Contains(importStatement))
                        {
                            appModuleContent = importStatement + Environment.NewLine + appModuleContent;
                        }
                    }
                }

                foreach (var providerName in package.AppModuleConfiguration.ProviderNames)
                {
                    // The match runs from "providers: [" through the first comma after it, and
                    // [^,]* may cross line breaks. Each provider is added on a new line right
                    // after that comma, which is after the first existing entry. For example,
                    // "providers: [\n    provideRouter(routes),\n    x()" gains "\n
                    // MyProvider," after "provideRouter(routes),". Several names each land after
                    // that same comma, so they appear in reverse order.
                    appModuleContent = Regex.Replace(appModuleContent, "providers\\s*:\\s*\\[[^,]*,", match =>
                        match + Environment.NewLine + "    " + providerName + ",");
                }
            }
        }
        
        await FileSystem.File.WriteAllTextAsync(appModuleFile, appModuleContent);
    }

    /// <summary>
    /// Packages are installed one at a time, each in its own PowerShell process started in the
    /// target folder. A version that fails the version filter stops the method before any install,
    /// while an empty or rejected name skips only that package.
    /// </summary>
    private async Task InstallPackagesAsync(string targetAngularFolder, List<AngularModuleConfiguration> packages, string version)
    {
        if (version != null && !SafeNpmVersionRegex.IsMatch(version))
        {
            return;
        }

        var versionArg = version != null ? "@" + version : string.Empty;
        
        foreach (var package in packages)
        {
            if (package.Name.IsNullOrEmpty())
            {
                continue;
            }

            if (!SafeNpmPackageNameRegex.IsMatch(package.Name))
            {
                continue;
            }
            
            // Validation is switched off, so a non-zero npm or pwsh exit code does not throw and
            // is not reported to the caller.
            await CliWrap.Cli.Wrap("pwsh")
                .WithArguments($"-o XML -Command \"" +
                               $"npm install {package.Name}{versionArg} --save")
                .WithWorkingDirectory(targetAngularFolder)
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync();
        }
    }

    /// <summary>
    /// Model of one entry under "packages". Name is used for npm install and the package.json
    /// check, and the three sections drive the app.config.ts, app.routes.ts and tsconfig.json
    /// edits. A null section means that step is skipped for this package.
    /// </summary>
    private class AngularModuleConfiguration
    {
        public string Name { get; set; }

        public AngularModuleAppModuleConfiguration AppModuleConfiguration { get; set; }
        public AngularModuleAppRoutingModuleConfiguration AppRoutingModuleConfiguration { get; set; }
        
        public List<AngularTsJsonPathRecordConfiguration> tsJsonPathRecordConfigurations { get; set; }
    }
    
    /// <summary>
    /// One tsconfig path alias, with source paths that are relative to the reference module file's
    /// folder.
    /// </summary>
    private class AngularTsJsonPathRecordConfiguration
    {
        public string Name { get; set; }
        
        public List<string> Paths { get; set; } = new();
    }
    
    /// <summary>
    /// Routes holds TypeScript expressions that are inserted verbatim into every Routes array.
    /// </summary>
    private class AngularModuleAppRoutingModuleConfiguration
    {
        public List<AngularModuleImportConfiguration> Imports { get; set; } = new();
        
        public List<string> Routes { get; set; } = new();
    }
    
    /// <summary>
    /// Edits for app.config.ts: import lines plus provider expressions inserted into the providers
    /// array.
    /// </summary>
    private class AngularModuleAppModuleConfiguration
    {
        public List<AngularModuleImportConfiguration> Imports { get; set; } = new();

        public List<string> NgModuleImports { get; set; } = new();

        public List<string> ProviderNames { get; set; } = new();
    }

    /// <summary>
    /// One TypeScript import: Names become the brace list and Namespace becomes the module
    /// specifier after "from".
    /// </summary>
    private class AngularModuleImportConfiguration
    {
        public string Namespace { get; set; }

        public List<string> Names { get; set; } = new();
    }

    /// <summary>
    /// Maps the JSON by hand and defaults absent lists to empty lists. Any exception is swallowed
    /// and returned as null, the same as a missing "packages" key. This covers invalid JSON, a
    /// wrong value type, or "packages" not being an array (the "as" cast yields null and the
    /// foreach throws).
    /// </summary>
    private async Task<List<AngularModuleConfiguration>> GetPackagesAsync(string configuration)
    {
        try
        {
            var configurationObject = JObject.Parse(configuration);

            if (configurationObject["packages"] == null)
            {
                return null;
            }
            
            var packages = (configurationObject["packages"] as JArray);

            var result = new List<AngularModuleConfiguration>();
            foreach (var package in packages)
            {
                // Name stays null when "name" is absent. Such a package is skipped by npm install
                // and by the package.json check, but its file edits still apply.
                var angularModuleConfiguration = new AngularModuleConfiguration()
                {
                    Name = package["name"]?.Value<string>()
                };

                if (package["appModuleConfiguration"] != null)
                {
                    var appModuleConfiguration = package["appModuleConfiguration"];

                    angularModuleConfiguration.AppModuleConfiguration = new AngularModuleAppModuleConfiguration()
                    {
                        NgModuleImports = appModuleConfiguration["ngModuleImports"]?.ToObject<List<string>>() ??
                                          new List<string>(),
                        ProviderNames = appModuleConfiguration["providerNames"]?.ToObject<List<string>>() ??
                                        new List<string>()
                    };

                    if (appModuleConfiguration["imports"] != null)
                    {
                        foreach (var appModuleImport in (appModuleConfiguration["imports"] as JArray))
                        {
                            var import = new AngularModuleImportConfiguration()
                            {
                                Namespace = appModuleImport["namespace"]?.Value<string>()
                            };

                            // Without a "names" value, the import keeps its empty Names list, so
                            // the edit steps ignore it.
                            if (appModuleImport["names"] != null)
                            {
                                import.Names = appModuleImport["names"]
                                    .ToObject<List<string>>();
                            }

                            angularModuleConfiguration.AppModuleConfiguration.Imports.Add(import);
                        }
                    }
                    
                    if (package["appRoutingModuleConfiguration"] != null)
                    {
                        var appRoutingModuleConfiguration = package["appRoutingModuleConfiguration"];

                        angularModuleConfiguration.AppRoutingModuleConfiguration = new AngularModuleAppRoutingModuleConfiguration()
                        {
                            Routes = appRoutingModuleConfiguration["routes"]?.ToObject<List<string>>() ??
                                              new List<string>()
                        };

                        if (appRoutingModuleConfiguration["imports"] != null)
                        {
                            foreach (var appRoutingModuleImport in (appRoutingModuleConfiguration["imports"] as JArray))
                            {
                                var import = new AngularModuleImportConfiguration()
                                {
                                    Namespace = appRoutingModuleImport["namespace"]?.Value<string>()
                                };

                                if (appRoutingModuleImport["names"] != null)
                                {
                                    import.Names = appRoutingModuleImport["names"]
                                        .ToObject<List<string>>();
                                }

                                angularModuleConfiguration.AppRoutingModuleConfiguration.Imports.Add(import);
                            }
                        }
                    
                    }
                    
                    result.Add(angularModuleConfiguration);
                }
                
                // A record without "name" gets an empty string, which AdjustTsJsonAsync skips. A
                // record without "paths" gets an empty list, which writes an empty array for that
                // alias.
                if (package["tsJsonPathRecordConfigurations"] != null)
                {
                    angularModuleConfiguration.tsJsonPathRecordConfigurations =
                        new List<AngularTsJsonPathRecordConfiguration>();
                    foreach (var tsJsonPathRecordConfiguration in (package["tsJsonPathRecordConfigurations"] as
                                 JArray))
                    {
                        angularModuleConfiguration.tsJsonPathRecordConfigurations.Add(
                            new AngularTsJsonPathRecordConfiguration()
                            {
                                Name = tsJsonPathRecordConfiguration["name"]?.Value<string>() ?? string.Empty,
                                Paths = tsJsonPathRecordConfiguration["paths"]?.ToObject<List<string>>() ?? new List<string>()
                            });
                    }
                }
            }

            // An empty list here is treated by every caller the same way as null.
            return result;
        }
        catch
        {
            return null;
        }
    }
}
