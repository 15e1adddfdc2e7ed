/*
 * Schedules the creation of initial EF Core migrations as a background task instead of running it
 * inline. ExecuteAsync only registers an AsyncTask and returns. The task later runs
 * TryCreateMigrationAsync, which reports progress through the status updater under the same task
 * id. Migrations are created only for the "ef" provider with CreateInitialMigration set. The step
 * probes candidate paths to find the EF Core project directory, identifies the host or unified
 * DbContext and the tenant DbContext by file name, and adds an "Initial" migration for each one
 * found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Studio.Services;
using Volo.Abp.Studio.SolutionTemplates.Common;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class DatabaseSynchronizationStep : SolutionBuildPipelineStep
{
    public override async Task ExecuteAsync(SolutionBuildPipelineContext context)
    {
        var asyncTaskService = (IAsyncTaskService)context.ServiceProvider.GetRequiredService(typeof(IAsyncTaskService));
        var migrationService = (DatabaseMigrationService)context.ServiceProvider.GetRequiredService(typeof(DatabaseMigrationService));
        var taskStatusUpdater = (ITaskStatusUpdater)context.ServiceProvider.GetRequiredService(typeof(ITaskStatusUpdater));
        // The id is created before registration so the same value goes to AddTaskAsync and is
        // captured by the lambda for its status updates.
        var taskId = Guid.NewGuid();
        await asyncTaskService.AddTaskAsync(new AsyncTask
        {
            Definition = "Database synchronization",
            Task = async () =>
            {
                await TryCreateMigrationAsync(
                    context,
                    taskId,
                    taskStatusUpdater,
                    migrationService);
            }
        }, "The solution is being prepared before first run in the background tasks", taskId);
    }

    private async Task TryCreateMigrationAsync(
        SolutionBuildPipelineContext context,
        Guid taskId,
        ITaskStatusUpdater taskStatusUpdater,
        DatabaseMigrationService migrationService)
    {
        // If the config has no database provider, the provider is not "ef", or initial migrations
        // are turned off, the task ends without doing anything.
        if (context.TemplateConfig is not ITemplateConfigWithDatabaseProvider templateConfigWithDatabaseProvider ||
            templateConfigWithDatabaseProvider.DatabaseProvider != "ef" ||
            !templateConfigWithDatabaseProvider.CreateInitialMigration)
        {
            return;
        }

        var targetEfCoreProjectDirectory = GetEfCoreTargetProjectDirectoryOrNull(context.TemplateConfig);
        if (targetEfCoreProjectDirectory == null)
        {
            return;
        }

        // Both contexts are located before any migration is added, because adding migrations
        // writes new files into this same directory tree.
        var tenantDbContextName = FindTenantDbContextName(targetEfCoreProjectDirectory);
        var hostOrUnifiedDbContextName = FindHostOrUnifiedDbContextName(targetEfCoreProjectDirectory);

        await taskStatusUpdater.UpdateAsync(taskId, "Creating initial migrations");

        // Host or unified migrations go to the "Migrations" folder. Without a host context file,
        // null context and folder names are passed instead.
        if (hostOrUnifiedDbContextName != null)
        {
            await migrationService.AddAsync(targetEfCoreProjectDirectory, hostOrUnifiedDbContextName, "Migrations", "Initial");
        }
        else
        {
            await migrationService.AddAsync(targetEfCoreProjectDirectory, null, null, "Initial");
        }

        // Tenant migrations get their own "TenantMigrations" folder, so they stay apart from the
        // host ones.
        if (tenantDbContextName != null)
        {
            await migrationService.AddAsync(targetEfCoreProjectDirectory, tenantDbContextName, "TenantMigrations", "Initial");
        }
    }

    private string? GetEfCoreTargetProjectDirectoryOrNull(SolutionBuilderTemplateConfig contextTemplateConfig)
    {
        if (contextTemplateConfig is not ITemplateConfigWithOutputFolderAndSolutionName templateConfigWithOutputFolderAndSolutionName)
        {
            return null;
        }

        // Order matters: the first existing directory wins. Example: OutputFolder "C:\out" and
        // FullName "Acme.Shop" probe "C:\out\aspnet-core\src\Acme.Shop.EntityFrameworkCore" first,
        // then "C:\out\src\Acme.Shop.EntityFrameworkCore", then the .Host and .Blazor.WebApp
        // folders.
        var candidatePaths = new List<string>
        {
            Path.Combine(templateConfigWithOutputFolderAndSolutionName.OutputFolder, "aspnet-core", "src", templateConfigWithOutputFolderAndSolutionName.SolutionName.FullName + ".EntityFrameworkCore"),
            Path.Combine(templateConfigWithOutputFolderAndSolutionName.OutputFolder, "src", templateConfigWithOutputFolderAndSolutionName.SolutionName.FullName + ".EntityFrameworkCore"),
            Path.Combine(templateConfigWithOutputFolderAndSolutionName.OutputFolder, "aspnet-core", templateConfigWithOutputFolderAndSolutionName.SolutionName.FullName + ".Host"),
            Path.Combine(templateConfigWithOutputFolderAndSolutionName.OutputFolder, templateConfigWithOutputFolderAndSolutionName.SolutionName.FullName + ".Host"),
            Path.Combine(templateConfigWithOutputFolderAndSolutionName.OutputFolder, "aspnet-core", templateConfigWithOutputFolderAndSolutionName.SolutionName.FullName + ".Blazor.WebApp"),
            Path.Combine(templateConfigWithOutputFolderAndSolutionName.OutputFolder, templateConfigWithOutputFolderAndSolutionName.SolutionName.FullName + ".Blazor.WebApp")
        };

        // These last fallbacks try the solution folder itself. If FullName is null, the ?? ""
        // makes them resolve to the aspnet-core folder or to the output folder.
        candidatePaths.Add(Path.Combine(templateConfigWithOutputFolderAndSolutionName.OutputFolder, "aspnet-core", templateConfigWithOutputFolderAndSolutionName.SolutionName.FullName ?? ""));
        candidatePaths.Add(Path.Combine(templateConfigWithOutputFolderAndSolutionName.OutputFolder, templateConfigWithOutputFolderAndSolutionName.SolutionName.FullName ?? ""));

        foreach (var candidatePath in candidatePaths)
        {
            if (Directory.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        return null;
    }

    private string? FindTenantDbContextName(string projectFolder)
    {
        // Matches any file ending in "TenantDbContext.cs". If there are several, the first one in
        // enumeration order is taken.
        var tenantDbContextPath = Directory.GetFiles(projectFolder, "*TenantDbContext.cs", SearchOption.AllDirectories)
            .FirstOrDefault();

        if (tenantDbContextPath == null)
        {
            return null;
        }

        // Assumes the class name equals the file name, for example "ShopTenantDbContext.cs"
        // becomes "ShopTenantDbContext".
        return Path.GetFileName(tenantDbContextPath).RemovePostFix(".cs");
    }

    private string? FindHostOrUnifiedDbContextName(string projectFolder)
    {
        // "*DbContext.cs" also matches tenant context files, so they are filtered out to keep this
        // search on the host or unified context.
        var hostDbContextPath = Directory.GetFiles(projectFolder, "*DbContext.cs", SearchOption.AllDirectories)
            .FirstOrDefault(fp => !fp.EndsWith("TenantDbContext.cs"));

        if (hostDbContextPath == null)
        {
            return null;
        }

        return Path.GetFileName(hostDbContextPath).RemovePostFix(".cs");
    }
}
