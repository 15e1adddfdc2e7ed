/*
 * Edits a package's EF Core DbContext source text to call model-builder extension methods, then
 * queues a migration. The first *DbContext.cs under the package folder is used, skipping names
 * ending in TenantDbContext.cs. One call per method is inserted by regex, a using line is
 * prepended for each non-empty namespace, and the file is written back. If anything was inserted
 * and the project references Microsoft.EntityFrameworkCore.Design, a background migration task is
 * enqueued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Services;

namespace Volo.Abp.Studio.Modules.Installing.Modifying;

public class EfCoreDbContextModifier : IEfCoreDbContextModifier, ITransientDependency
{
    public IFileSystem FileSystem { get; }
    
    private readonly IAsyncTaskService _asyncTaskService;
    private readonly DatabaseMigrationService _databaseMigrationService;

    public EfCoreDbContextModifier(
        IFileSystem fileSystem,
        IAsyncTaskService asyncTaskService,
        DatabaseMigrationService databaseMigrationService)
    {
        _asyncTaskService = asyncTaskService;
        _databaseMigrationService = databaseMigrationService;
        FileSystem = fileSystem;
    }
    
    public async Task AddModelBuilderExtensionMethodsAsync(
        PackageInfo targetPackage,
        List<string> methods,
        bool skipPostInstallingOperations = false)
    {
        var dbContextFilePath = await FindDbContextFilePathAsync(targetPackage);
        if (dbContextFilePath == null)
        {
            // With no matching DbContext file, nothing is edited and no migration is queued.
            return;
        }

        var dbContextFileContent = await FileSystem.File.ReadAllTextAsync(dbContextFilePath);

        var isAnyMethodAdded = false;

        foreach (var method in methods)
        {
            // "Acme.Blog.ConfigureBlog" gives namespace "Acme.Blog" and name "ConfigureBlog". A
            // name without dots gives an empty namespace, so no using line is added for it.
            var namespaceString = method.Split(".").SkipLast(1).JoinAsString(".");
            var name = method.Split(".").Last();

            var isMethodAdded = false;

            // First choice is to append the call after an existing base.OnModelCreating(x);
            // statement, reusing its argument as the receiver. Every such statement in the text
            // gets the call.
            dbContextFileContent = Regex.Replace(dbContextFileContent, @"base\s*\.\s*OnModelCreating\s*\([^\)]*\)\s*\;",
                match =>
                {
                    // For "base.OnModelCreating(builder);" the text between the parentheses,
                    // trimmed, is "builder".
                    var argumentName = match.ToString().Split("(").Last().Split(")").First().Trim();
                    var result = $@"{match}{Environment.NewLine}{Environment.NewLine}        {argumentName}.{name}();";

                    isMethodAdded = true;

                    return result;
                });

            if (!isMethodAdded)
            {
                // This fallback runs only when no base call was found, and it inserts the call
                // right after the opening brace of OnModelCreating.
                dbContextFileContent = Regex.Replace(dbContextFileContent, @"OnModelCreating\s*\([^\)]*\)\s*{\s*", match =>
                {
                    var parameters = match.ToString().Split("(").Last().Split(")").First().Split(" ", StringSplitOptions.RemoveEmptyEntries);
                    // "(ModelBuilder modelBuilder)" splits into ["ModelBuilder", "modelBuilder"],
                    // so "modelBuilder" is the receiver. Fewer than two tokens falls back to
                    // "builder".
                    var parameterName = parameters.Length < 2 ? "builder" : parameters[1];
                    
                    var result = $@"{match}{parameterName}.{name}();{Environment.NewLine}        ";

                    isMethodAdded = true;

                    return result;
                });
            }

            if (isMethodAdded && !namespaceString.IsNullOrEmpty())
            {
                // Each inserted method with a namespace gets its own using line at the very top of
                // the file.
                dbContextFileContent = $"using {namespaceString};{Environment.NewLine}" + dbContextFileContent;
            }

            if (isMethodAdded)
            {
                isAnyMethodAdded = true;
            }
        }

        // The file is written back even when no call was inserted.
        await FileSystem.File.WriteAllTextAsync(dbContextFilePath, dbContextFileContent);

        if (isAnyMethodAdded && !skipPostInstallingOperations && await ProjectHasMsEfCoreDesignReferenceAsync(targetPackage))
        {
            var dbContextName = FileSystem.Path.GetFileName(dbContextFilePath).RemovePostFix(".cs");
            
            // The migration name joins the method names with any "Configure" prefix removed. For
            // example, ["A.ConfigureBlog", "B.ConfigureCms"] gives "Added_Blog_Cms". The project
            // folder is the directory of the package file.
            await AddNewMigrationAsync(Path.GetDirectoryName(targetPackage.Path), "Added_" + methods.Select(x => x.Split(".").Last().RemovePreFix("Configure")).JoinAsString("_"),
                dbContextName);
        }
    }

    private async Task<bool> ProjectHasMsEfCoreDesignReferenceAsync([NotNull] PackageInfo targetPackage)
    {
        // The .csproj is looked for beside the .abppkg with the same base name, so
        // "Acme.Blog.abppkg" becomes "Acme.Blog.csproj".
        var csprojFilePath = $"{targetPackage.Path.RemovePostFix(".abppkg")}.csproj";
        if (!FileSystem.File.Exists(csprojFilePath))
        {
            return false;
        }

        var csprojFileContent = await FileSystem.File.ReadAllTextAsync(csprojFilePath);

        // Matches the package name inside quotes, as in an Include attribute value,
        // case-insensitively and allowing whitespace inside the quotes.
        return Regex.IsMatch(
            csprojFileContent, 
            @"""\s*Microsoft\.EntityFrameworkCore\.Design\s*""",
            RegexOptions.IgnoreCase);
    }

    private async Task<string> FindDbContextFilePathAsync(PackageInfo targetPackage)
    {
        // The search is recursive, and the first match in enumeration order is chosen.
        return FileSystem.Directory.GetFiles(Path.GetDirectoryName(targetPackage.Path), "*DbContext.cs", SearchOption.AllDirectories)
            .FirstOrDefault(x => !x.EndsWith("TenantDbContext.cs"));
    }

    public async Task AddNewMigrationAsync(string projectFolderPath, string migrationName, string dbContextName)
    {
        // The migration is wrapped in an AsyncTask handed to the task service rather than run
        // inline here.
        await _asyncTaskService.AddTaskAsync(new AsyncTask()
        {
            Definition = "Add database migration",
            Task = async () =>
            {
                await _databaseMigrationService.AddAsync(projectFolderPath, dbContextName, null, migrationName);
            },
        });
    }
}
