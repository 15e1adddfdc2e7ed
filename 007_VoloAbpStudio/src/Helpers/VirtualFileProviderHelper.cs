/*
 * Flattens a virtual file system subtree into FileEntry items whose paths are relative to the
 * starting path. GetAllAsync first walks the directories recursively and adds one entry for each.
 * AddFilesAsync then reads the files of the root and of every collected directory and appends them
 * with their bytes. As a result, all directory entries come before any file entry in the returned
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.FileProviders;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.Studio.Helpers;

public static class VirtualFileProviderHelper
{
    public static async Task<List<FileEntry>> GetAllAsync(this IVirtualFileProvider virtualFileProvider, string path)
    {
        var fileEntries = await virtualFileProvider.GetDirectoriesAsync(path);
        await virtualFileProvider.AddFilesAsync(path, fileEntries);
        return fileEntries;
    }

    public static async Task<List<FileEntry>> GetDirectoriesAsync(this IVirtualFileProvider virtualFileProvider, string path)
    {
        var fileEntries = new List<FileEntry>();
        // Only directory children are kept here; files are picked up later by AddFilesAsync.
        var directories = virtualFileProvider.GetDirectoryContents(path).Where(x => x.IsDirectory).ToList();
        
        foreach (var directory in directories)
        {
            var directoryPath = path + "/" + directory.Name;
            // The start path and the leading slash are stripped, so with path /Templates/App a
            // child named Src is stored as Src.
            fileEntries.Add(new FileEntry(directoryPath.RemovePreFix(path).RemovePreFix("/"), null, true));
            
            var subDirectories = virtualFileProvider.GetDirectoryContents(directoryPath).Where(x => x.IsDirectory).ToList();
            if (subDirectories.Count > 0)
            {
                await AddSubDirectoriesAsync(virtualFileProvider, directoryPath, path, fileEntries, subDirectories);
            }
        }
        
        return fileEntries;
    }

    /// <summary>
    /// Recursive step: rootPath is the directory being expanded, and templatePath is the original
    /// start used to trim names, so a nested directory is stored as Src/Domain.
    /// </summary>
    private static async Task AddSubDirectoriesAsync(IVirtualFileProvider virtualFileProvider, string rootPath, string templatePath, ICollection<FileEntry> fileEntries, IEnumerable<IFileInfo> directories)
    {
        foreach (var directory in directories)
        {
            var directoryPath = rootPath + "/" + directory.Name;
            fileEntries.Add(new FileEntry(directoryPath.RemovePreFix(templatePath).RemovePreFix("/"), null, true));
            
            var subDirectories = virtualFileProvider.GetDirectoryContents(directoryPath).Where(x => x.IsDirectory).ToList();
            if (subDirectories.Count > 0)
            {
                await AddSubDirectoriesAsync(virtualFileProvider, directoryPath, templatePath, fileEntries, subDirectories);
            }
        }
    }

    public static async Task AddFilesAsync(this IVirtualFileProvider virtualFileProvider, string pathPrefix, ICollection<FileEntry> fileEntries)
    {
        // Names are copied first because file entries are appended to the same collection during
        // the loop. The empty string placed in front stands for the start directory itself.
        var directories = fileEntries.Select(x => x.Name).ToList();
        directories.Insert(0, string.Empty);
        
        foreach (var directory in directories)
        {
            var files = virtualFileProvider.GetDirectoryContents(pathPrefix + "/" + directory).Where(x => !x.IsDirectory);
            foreach (var file in files)
            {
                // Files at the root keep their bare names; all others get directory/name, for
                // example Src/readme.md.
                var relativeFilePath = directory.IsNullOrEmpty() ? file.Name : directory + "/" + file.Name;
                fileEntries.Add(new FileEntry(relativeFilePath, await file.ReadBytesAsync(), false));
            }
        }
    }
}
