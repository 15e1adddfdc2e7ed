/*
 * Shared steps for the page overriders: loading a module's source code zip into an in-memory entry
 * list, and mapping a source file to its place in a target project. Derived classes call
 * GetEntriesFromSourceCodeAsync once per override and CalculateTargetPath for each file they
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Studio.Nuget;

namespace Volo.Abp.Studio.Packages.Overriding;

public abstract class PageOverriderBase
{
    private readonly INugetSourceCodeStore _nugetSourceCodeStore;

    public PageOverriderBase(INugetSourceCodeStore nugetSourceCodeStore)
    {
        _nugetSourceCodeStore = nugetSourceCodeStore;
    }

    protected async Task<FileEntryList> GetEntriesFromSourceCodeAsync(string referenceModuleName, string referenceModuleVersion) 
    {
        // The store supplies the zip path for this module and version; the whole archive is read
        // into memory.
        var zipBytes = await File.ReadAllBytesAsync(await _nugetSourceCodeStore.GetSourceCodePathAsync(referenceModuleName, referenceModuleVersion, false));

        var fileEntries = new List<FileEntry>();
        
        using (var memoryStream = new MemoryStream(zipBytes))
        await using (var zipInputStream = new ZipInputStream(memoryStream))  
        {  
            var entry = zipInputStream.GetNextEntry(); 
             
            while (entry != null)  
            {  
                var buffer = new byte[4096];
                
                using (var destination = new MemoryStream())  
                {  
                    StreamUtils.Copy(zipInputStream, destination, buffer);  
                    // Names are forced to start with '/', which the "/Name" and "/Pages/" searches
                    // rely on even for top-level entries.
                    fileEntries.Add(new FileEntry(entry.Name.EnsureStartsWith('/'), destination.ToArray(), entry.IsDirectory));
                }  
                entry = zipInputStream.GetNextEntry();  
            }
        }

        return new FileEntryList(fileEntries);
    }
    
    protected string CalculateTargetPath(string projectPath, FileEntry file)
    {
        var searchPattern = "/Pages/";
        // For "/Volo.Account.Web/Pages/Account/Login.cshtml" the +1 skips the slash, giving
        // "Pages/Account/Login.cshtml" under the folder that holds projectPath.
        var index = file.Name.IndexOf(searchPattern, StringComparison.OrdinalIgnoreCase) + 1;
        
        return Path.Combine(Path.GetDirectoryName(projectPath)!, file.Name.Substring(index)); //Pages/_ViewImports.cshtml
    }
}
