/*
 * Defines where the extensions JSON file lives under the studio root and which assembly files make
 * up the standard solution templates extension, each built from its name plus a suffix.
 */
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;

namespace Volo.Abp.Studio.Extensions;

public static class ExtensionConsts
{
    [NotNull]
    public static string FilePath => Path.Combine(AbpStudioPaths.StudioRoot, FileName + ".json");

    public const string FileName = "extensions";

    public const string CoreDllSuffix = ".Core.dll";
    
    public const string UiDllSuffix = ".UI.dll";
    
    public const string CliDllSuffix = ".Cli.dll";

    /// <summary>
    /// Builds a new two-item list on every read, with the Core and UI assemblies only; the CLI
    /// suffix is not part of it.
    /// </summary>
    public static IList<string> GetStandardExtensionAssemblies => new List<string>()
    {
        StandardExtensionName + CoreDllSuffix,
        StandardExtensionName + UiDllSuffix,
    };

    public const string StandardExtensionName = "Volo.Abp.Studio.Extensions.StandardSolutionTemplates";
}
