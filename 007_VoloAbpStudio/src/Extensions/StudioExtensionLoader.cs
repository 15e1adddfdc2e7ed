/*
 * Reads the extensions JSON file and turns its entries into assembly file paths. If the file is
 * missing, GetExtensions first creates it with only the standard solution templates NuGet entry.
 * It then deserializes the file and rewrites it when that entry's version differs from the running
 * assembly's three-part version. NuGet entries get their assemblies from the NuGet cache folder,
 * and LocalSolution entries from the Debug build output next to the solution file. Each
 * application type gets the Core assembly plus the UI or the Cli one. Every call to GetExtensions
 * reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using NuGet.Versioning;
using System.Reflection;
using Volo.Abp.Studio.Collections;
using Volo.Abp.Studio.NuGet;

namespace Volo.Abp.Studio.Extensions;

public static class StudioExtensionLoader
{
    public static IReadOnlyList<StudioExtensionInfo> GetExtensions()
    {
        CreateExtensionFileIfNotExists();

        var content = File.ReadAllText(ExtensionConsts.FilePath);
        var extensions = JsonConvert.DeserializeObject<StudioExtensionConfiguration>(content);
        extensions = UpgradeStandardExtensionVersionToAbpStudioVersion(extensions);

        return extensions?.Extensions ?? [];
    }

    private static void CreateExtensionFileIfNotExists()
    {
        if (File.Exists(ExtensionConsts.FilePath))
        {
            return;
        }

        // The $$ raw string keeps single braces as literal JSON and fills in only {{...}}. Because
        // it uses the running assembly's version, a new file already passes the upgrade check.
        var fileContent = $$"""
                            {
                              "extensions": [
                                {
                                  "type": "NuGet",
                                  "name": "Volo.Abp.Studio.Extensions.StandardSolutionTemplates",
                                  "version": "{{GetVersion().ToString()}}"
                                }
                              ]
                            }
                            """;
        File.WriteAllText(ExtensionConsts.FilePath, fileContent);
    }

    private static StudioExtensionConfiguration UpgradeStandardExtensionVersionToAbpStudioVersion(StudioExtensionConfiguration extensions)
    {
        var abpStudioVersion = GetVersion();
        // The property pattern also skips null entries before Name is read.
        var standardExtension = extensions?.Extensions?.FirstOrDefault(x => x is { Type: StudioExtensionSourceType.NuGet } &&  x.Name == "Volo.Abp.Studio.Extensions.StandardSolutionTemplates");
        if (standardExtension == null)
        {
            return extensions;
        }

        var rawVersion = standardExtension.GetPropertyOrException("version");
        if (!NuGetVersion.TryParse(rawVersion, out var standardExtensionVersion))
        {
            throw new AbpStudioException("AbpStudio:InvalidExtensionVersion")
                .WithData("Version", rawVersion);
        }
        // Versions are compared as NuGet versions, so "1.2" and "1.2.0" count as equal and the
        // file is not rewritten.
        if (standardExtensionVersion == abpStudioVersion)
        {
            return extensions;
        }

        // Only the standard entry's version changes, but the whole configuration is serialized
        // again and written back as indented UTF-8 JSON.
        standardExtension.SetProperty("version", abpStudioVersion.ToString());
        var newJsonContent = JsonConvert.SerializeObject(extensions, Formatting.Indented);
        File.WriteAllText(ExtensionConsts.FilePath, newJsonContent, Encoding.UTF8);

        return extensions;
    }

    private static NuGetVersion GetVersion() => new(Assembly.GetExecutingAssembly().GetName().Version.ToString(3));

    public static string[] GetExtensionAssemblies(StudioExtensionInfo extension, StudioExtensionApplicationType type)
    {
        var path = GetDllPaths(extension, type);
        if (!Directory.Exists(path))
        {
            return []; // Extension not installed.
        }

        var assemblyName = extension.Name;
        // The paths are built without checking that the files exist, since only the folder was
        // checked. For example, extension "My.Ext" for the UI gives My.Ext.Core.dll and
        // My.Ext.UI.dll in that folder.
        var coreAssemblyPath = Path.Combine(path, $"{assemblyName}.Core.dll");
        var uiAssemblyPath = Path.Combine(path, $"{assemblyName}.UI.dll");
        var cliAssemblyPath = Path.Combine(path, $"{assemblyName}.Cli.dll");

        return type switch
        {
            StudioExtensionApplicationType.UI => [coreAssemblyPath, uiAssemblyPath],
            StudioExtensionApplicationType.CLI => [coreAssemblyPath, cliAssemblyPath],
            _ => throw new AbpStudioException("AbpStudio:UnknownStudioExtensionApplicationType")
                .WithData("Type", type)
        };
    }

    private static string GetDllPaths(StudioExtensionInfo extension, StudioExtensionApplicationType type)
    {
        return extension.Type switch
        {
            StudioExtensionSourceType.NuGet => CalculateNuGetDllsPath(extension),
            StudioExtensionSourceType.LocalSolution => CalculateLocalSolutionDllsPath(extension, type),
            _ => throw new NotImplementedException("Unknown extension source type: " + extension.Type.ToString())
        };
    }

    private static string CalculateNuGetDllsPath(StudioExtensionInfo extension)
    {
        // For example, My.Ext at version 1.0.0 resolves to <cache>/my.ext/1.0.0/lib/net9.0, with
        // the name lower-cased.
        return Path.Combine([
            NuGetExtensions.GetLocalCachePath(),
            extension.Name.ToLowerInvariant(),
            extension.GetPropertyOrException("version"),
            "lib",
            "net9.0"]);
    }

    private static string CalculateLocalSolutionDllsPath(
        StudioExtensionInfo extension,
        StudioExtensionApplicationType type)
    {
        // A local solution has separate UI and CLI projects, named after the extension with a .UI
        // or .Cli suffix.
        var typeAppendFileName = type switch
        {
            StudioExtensionApplicationType.UI => ".UI",
            StudioExtensionApplicationType.CLI => ".Cli",
            _ => throw new AbpStudioException("AbpStudio:UnknownStudioExtensionApplicationType")
                .WithData("Type", type)
        };
        // Backslashes in slnPath become the platform separator before the directory is taken. For
        // example, src\My.Ext.sln with CLI gives src/My.Ext.Cli/bin/Debug/net9.0 on Linux.
        return Path.Combine([
            Path.GetDirectoryName(extension.GetPropertyOrException("slnPath").Replace("\\", Path.DirectorySeparatorChar.ToString())),
            extension.Name + typeAppendFileName,
            "bin",
            "Debug",
            "net9.0"]);
    }

    public static bool IsExistInNuGetPackageCache(string extensionAssemblyName)
    {
        // GetExtensions can create or rewrite the extensions file while it runs.
        var nugetExtensions = GetExtensions()
            .Where(x => x.Type == StudioExtensionSourceType.NuGet);
        foreach (var extension in nugetExtensions)
        {
            var path = CalculateNuGetDllsPath(extension);
            // Directory.GetFiles treats the name as a search pattern, so wildcards can match
            // several files. The method returns true at the first NuGet extension whose lib/net9.0
            // folder has a match.
            var isAssemblyExist = Directory.Exists(path) && Directory.GetFiles(path, extensionAssemblyName).Any();
            if (isAssemblyExist)
            {
                return true;
            }
        }
        return false;
    }
}
