/*
 * Writes in-memory file entries under a root directory through the IFileSystem abstraction. It
 * creates the root and each directory entry, and writes file entries byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Volo.Abp.Cli.ProjectBuilding.Files;

namespace Volo.Abp.Studio.Helpers;

public static class FileSystemHelper
{
        public static async Task SaveAsync(this IFileSystem fileSystem, string path, ICollection<FileEntry> files)
        {
            if (!fileSystem.Directory.Exists(path))
            {
                fileSystem.Directory.CreateDirectory(path);
            }

            foreach (var fileEntry in files)
            {
                // Entry names use forward slashes and may start with one. For example, "/src/a.cs"
                // becomes "src\a.cs" on Windows before it is joined to the root.
                var filePath = fileSystem.Path.Combine(path, fileEntry.Name.RemovePreFix("/").Replace('/', fileSystem.Path.DirectorySeparatorChar));

                if (fileEntry.IsDirectory)
                {
                    if (!fileSystem.Directory.Exists(filePath))
                    {
                        fileSystem.Directory.CreateDirectory(filePath);
                    }
                }
                else
                {
                    // Parent folders are not created for a file entry, so they must already exist,
                    // for example from an earlier directory entry in the collection.
                    await fileSystem.File.WriteAllBytesAsync(filePath, fileEntry.Bytes);
                }
            }
        }
    }
