/*
 * Converts between a solution file path and a solution name by removing or appending the .abpsln
 * extension; both methods reject null or whitespace input through Check.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Volo.Abp.Studio.Solutions;

public static class SolutionHelper
{
    public static string GetNameFromPath([NotNull] string path)
    {
        Check.NotNullOrWhiteSpace(path, nameof(path));

        // The extension is matched without regard to case, so App.ABPSLN gives App.
        return Path.GetFileName(path).RemovePostFix(StringComparison.OrdinalIgnoreCase, ".abpsln");
    }

    public static string CalculatePath(string directory, string name)
    {
        Check.NotNullOrWhiteSpace(directory, nameof(directory));
        Check.NotNullOrWhiteSpace(name, nameof(name));

        return Path.Combine(directory, name + ".abpsln");
    }
}
