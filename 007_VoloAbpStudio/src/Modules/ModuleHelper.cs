/*
 * Converts between a module file path ending in ".abpmdl", the module's name and the matching
 * ".sln" path, which is always placed in the same directory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Volo.Abp.Studio.Modules;

public static class ModuleHelper
{
    public static string GetNameFromPath([NotNull] string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        // The directory is dropped and the suffix is matched ignoring case, so "/src/Core.ABPMDL"
        // gives "Core".
        return Path.GetFileName(path)
            .RemovePostFix(StringComparison.OrdinalIgnoreCase, ".abpmdl");
    }

    public static string CalculatePath([NotNull] string directory, [NotNull] string name)
    {
        Check.NotNullOrWhiteSpace(directory, nameof(directory));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        return Path.Combine(directory, name + ".abpmdl");
    }

    public static string CalculateDotnetSlnFilePath([NotNull] string modulePath)
    {
        var directory = Path.GetDirectoryName(modulePath);
        var name = GetNameFromPath(modulePath);

        // The name comes from GetNameFromPath, so "/src/Core.abpmdl" gives "/src/Core.sln".
        return Path.Combine(directory, name + ".sln");
    }

    public static string CalculateModuleFilePath([NotNull] string modulePath)
    {
        var directory = Path.GetDirectoryName(modulePath);
        // This reverses CalculateDotnetSlnFilePath, so "/src/Core.sln" gives "/src/Core.abpmdl".
        var name = Path.GetFileName(modulePath).RemovePostFix(".sln");

        return Path.Combine(directory, name + ".abpmdl");
    }
}
