/*
 * Static path utilities: relative paths by URI comparison, separator rewriting per OS, an upward
 * search for a single matching file through an IFileSystem, swapping a .abppkg path for its
 * .csproj sibling, and quoting.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.InteropServices;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Helpers;

public static class PathHelper
{
    public static string GetRelativePath(string basePath, string targetPath, bool ensureForwardSlash = false)
    {
        Check.NotNull(basePath, nameof(basePath));
        Check.NotNull(targetPath, nameof(targetPath));

        if (ensureForwardSlash)
        {
            basePath = EnsureForwardSlash(basePath);
            targetPath = EnsureForwardSlash(targetPath);
        }
        
        // The Uri constructor needs absolute paths. MakeRelativeUri returns an escaped form, which
        // is unescaped so spaces come back. A base without a trailing slash is treated as a file:
        // base C:/a/b with target C:/a/b/c/d.txt gives b/c/d.txt, while base C:/a/b/ gives
        // c/d.txt.
        var baseUri = new Uri(basePath);
        var targetUri = new Uri(targetPath);

        return Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString());
    }

    public static string EnsureForwardSlash(string path)
    {
        // Only Windows paths are rewritten; on other platforms the path is returned unchanged.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return path.Replace("\\", "/");
        }

        return path;
    }

    public static string Normalize(string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return path.Replace("/", "\\");
        }

        return path.Replace("\\", "/");
    }

    /// <summary>
    /// Starts at the given directory or the current one and checks each directory up to the root.
    /// Exactly one match is returned; more than one stops the search with null; no match moves on
    /// to the parent.
    /// </summary>
    public static string? FindFileUpwards(this IFileSystem fileSystem, string searchPattern, string? startingDirectory = null)
    {
        string? currentDirectory = startingDirectory ?? fileSystem.Directory.GetCurrentDirectory();

        do
        {
            var result = fileSystem.Directory.GetFiles(currentDirectory, searchPattern);

            if (result.Length == 1)
            {
                return result.First();
            }
            
            if (result.Length > 1)
            {
                break;
            }
            
            currentDirectory = fileSystem.Directory.GetParent(currentDirectory)?.FullName;
        } while (currentDirectory != null);

        return null;
    }

    public static string EnsureCsprojPath(this string projectPath)
    {
        // Only a trailing .abppkg is swapped, so src/App.abppkg becomes src/App.csproj and any
        // other path is returned as it is.
        if (!projectPath.EndsWith(".abppkg"))
        {
            return projectPath;
        }

        return projectPath.RemovePostFix(".abppkg") + ".csproj";
    }
    
    /// <summary>
    /// A quote is added only on a side that lacks one, so a path that is already quoted comes back
    /// unchanged.
    /// </summary>
    public static string EnsureStartsAndEndsWithQuote(this string path)
    {
        if (!path.StartsWith('"'))
        {
            path = "\"" + path;
        }
        if (!path.EndsWith('"'))
        {
            path += '"';
        }
        
        return path;
    }
}
