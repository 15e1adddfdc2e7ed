/*
 * Renders template files with Scriban in two passes. First, each file whose name ends in
 * "/.templating" is rendered in name order for its side effects only: these scripts call
 * RenderingHelpers to rename, move or delete files and directories, or to exclude directories from
 * rendering. Then the marker files outside excluded directories are removed, and each remaining
 * file that is not under an excluded directory and has no excluded postfix is rendered, with its
 * content replaced by the output. RenderingHelpers keeps the current context, file and exclusions
 * in static properties, which the finally block resets after each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Scriban;
using Scriban.Runtime;
using Volo.Abp.Cli;
using Volo.Abp.Cli.ProjectBuilding.Files;
using Volo.Abp.Cli.ProjectModification;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class TemplateRenderingStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        context.MainScribanScriptObject["helpers"] =  new RenderingHelpers();
        
        // Set before any script runs, because the helper methods edit Context.Files.
        RenderingHelpers.Context = context;
        
        try
        {
            // ToArray takes a snapshot, so helper scripts can remove entries from context.Files
            // during the loop. Ordering by name puts /a/.templating before /a/b/.templating, so an
            // exclusion added by the parent is already in place when the child is checked.
            var templatingSpecifiedFiles = context.Files.Where(x => x.Name.EndsWith("/.templating")).OrderBy(x => x.Name).ToArray();

            foreach (var file in templatingSpecifiedFiles)
            {

                // Prefix match against paths ending in '/', as added by
                // ExcludeThisDirectoryFromRendering.
                if(RenderingHelpers.ExcludedDirectories.Any(d => file.Name.StartsWith(d)))
                { 
                    continue;
                }

                // Helpers act on whichever file is current, so File must be set before each parse.
                RenderingHelpers.File = file;

                // The rendered output is discarded; only the helper calls matter here.
                await Template.Parse(file.Content, file.Name).RenderAsync(context.ScribanTemplateContext);
            }


            // Marker files inside excluded directories are kept, because this condition skips
            // them.
            context.Files.RemoveAll(x => 
                !RenderingHelpers.ExcludedDirectories.Any(d => x.Name.StartsWith(d))
                && x.Name.EndsWith("/.templating"));

            var filesWillRendering = context.Files.Where(x => 
                !RenderingHelpers.ExcludedDirectories.Any(d => x.Name.StartsWith(d))
            ).Where(x => !context.TemplateConfig.ExcludedFromRenderingFilePostfixes.Any(p => x.Name.EndsWith(p)))
                .ToArray();
            foreach (var file in filesWillRendering)
            {
                // .DS_Store entries are not rendered but stay in the file list.
                if (CanIgnoreByFileName(file.Name)) {
                    continue;
                }
                RenderingHelpers.File = file;
                // Unlike the first pass, here the output replaces the file content.
                file.SetContent(await Template.Parse(file.Content, file.Name)
                    .RenderAsync(context.ScribanTemplateContext));
            }
        }
        finally
        {
            // Resets static state for the next run, even if a render throws.
            RenderingHelpers.Context = null;
            RenderingHelpers.File = null;
            // A fresh list keeps one run's exclusions from carrying over into the next.
            RenderingHelpers.ExcludedDirectories = new List<string>();
        }
    }

    /// <summary>
    /// Case-insensitive substring match, so "/src/.ds_store" matches too.
    /// </summary>
    private static bool CanIgnoreByFileName(string fileName) {
        if (fileName.Contains("/.DS_Store", StringComparison.InvariantCultureIgnoreCase)) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Static members hold the state that ExecuteAsync sets up, so each method works on the current
    /// Context and File.
    /// </summary>
    public class RenderingHelpers : ScriptObject
    {
        public static SolutionBuildPipelineContext Context { get; set; }
        
        public static FileEntry File { get; set; }

        public static List<string> ExcludedDirectories { get; set; } = new List<string>();
        
        public static void RenameThisFile(string newName)
        {
            // For File "/src/App/.templating" and newName "Foo.cs", the directory is combined with
            // the new name and the backslashes are normalised, giving "/src/App/Foo.cs".
            var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(File.Name) ?? string.Empty, newName);
            
            path = path.Replace('\\', '/');
            
            File.SetName(path);
        }
        
        public static void DeleteThisFile()
        {
            // Null-conditional, so this is a no-op when Context is unset.
            Context?.Files.Remove(File);
        }
        
        public static void DeleteFile(string name)
        {
            Check.NotNullOrWhiteSpace(name, nameof(name));
            
            // Matches the full name, ignoring case; every matching entry is removed.
            Context.Files.RemoveAll(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }
        
        public static void DeleteThisDirectory()
        {
            // "/src/App/.templating" gives "/src/App/"; all files under it are removed, nested
            // ones included, and then the "/src/App" directory entry.
            var filePrefix = File.Name.Left(File.Name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);
            
            Context.Files.RemoveAll(x => x.Name.StartsWith(filePrefix));

            var directoryName = filePrefix.RemovePostFix("/");
            
            Context.Files.RemoveAll(x => 
                x.IsDirectory 
                && x.Name == directoryName);
        }

        public static void DeleteThisDirectoryOnly()
        {
            // Removes only the directory entry; files under it stay.
            var filePrefix = File.Name.Left(File.Name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);
            
            var directoryName = filePrefix.RemovePostFix("/");
            
            Context.Files.RemoveAll(x => 
                x.IsDirectory 
                && x.Name == directoryName);
        }

        public static void RenameThisDirectory(string newName)
        {
            var directory = File.Name.Left(File.Name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);
            
            //避免二级路径被修改 只有三级以及以上才会进行修改
            if (directory.Split("/").Length < 3) 
            {
                return;
            }
            
            //修改当前目录下所有文件
            foreach (var file in Context.Files.Where(x => x.Name.StartsWith(directory)))
            {
                var name = file.Name.RemovePreFix(directory);

                // Directory "/src/App/" with newName "Web" keeps "/src/" and gives "/src/Web/", so
                // "/src/App/x.cs" becomes "/src/Web/x.cs". The "/src/App" entry has no trailing
                // slash, so it is not renamed but removed below.
                var newPath = (directory.Split("/").SkipLast(2).JoinAsString("/")
                                  .EnsureEndsWith('/') + 
                              newName).EnsureEndsWith('/') + 
                              name;
                
                file.SetName(newPath);
            }
            
            Context.Files.RemoveAll(x => x.IsDirectory 
                                         && x.Name == directory.RemovePostFix("/"));
        }

        public static void ExcludeThisDirectoryFromRendering()
        {
            var dir = File.Name.Left(File.Name.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) + 1);
            // Affects only files checked later in this run; duplicates are allowed.
            ExcludedDirectories.Add(dir);
        }

        public static void MoveThisFileTo(string newDirectory)
        {
            // newDirectory "src/Lib" becomes "/src/Lib/", so "/x/Foo.cs" moves to
            // "/src/Lib/Foo.cs".
            var path = newDirectory.EnsureStartsWith('/').EnsureEndsWith('/') + 
                       File.Name.RemovePreFix(File.Name.Left(File.Name.LastIndexOf("/",  StringComparison.OrdinalIgnoreCase) + 1 ));
            
            File.SetName(path);
        }

    }

    
}
