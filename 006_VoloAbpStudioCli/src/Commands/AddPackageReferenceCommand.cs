/*
 * Adds project references from one or more packages of the current module to a target package.
 * ExecuteAsync reads the reference package names from the positional argument. It takes the target
 * package from the -t option or from the .abppkg file in the current directory. It then loads the
 * module found by searching upward for an .abpmdl file. Finally it calls the package manager once
 * per reference, passing the two package paths. The whole run is tracked as one telemetry
 * activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Cli.Args;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Packages;

namespace Volo.Abp.Studio.Cli.Commands;

public class AddPackageReferenceCommand : StudioConsoleCommandBase
{
    private readonly IPackageManager _packageManager;
    private readonly IModuleStore _moduleStore;
    private readonly ITelemetryService _telemetryService;

    public AddPackageReferenceCommand(
        IPackageManager packageManager,
        IModuleStore moduleStore,
        ITelemetryService telemetryService)
    {
        _packageManager = packageManager;
        _moduleStore = moduleStore;
        _telemetryService = telemetryService;

        // Starts with a logger that discards messages, so the "Missing argument!" error is only
        // visible if Logger is replaced after construction.
        Logger = NullLogger<AddPackageReferenceCommand>.Instance;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // The activity is disposed when the method returns, so it spans every early return and
        // each AddReferenceAsync call.
        await using var _ = _telemetryService.TrackActivityAsync("AbpCli.Comands.AddPackageRef");

        // Splits on single spaces, so the quoted argument "Volo.Crm.Application
        // Volo.Crm.EntityFrameworkCore" yields two names; consecutive spaces would yield empty
        // names.
        var referenceProjects = commandLineArgs.Target?.Split(" ");
        // An explicit -t/--target-project value wins; the .abppkg lookup in the current directory
        // runs only when the option is absent.
        var targetProject = commandLineArgs.Options.GetOrNull(Options.Target.Short, Options.Target.Long) ??
                               FindTargetProject();

        if (targetProject is null || referenceProjects is null)
        {
            Logger.LogError("Missing argument!");
            return;
        }

        var modulePath = FindModulePath();
        var module = await _moduleStore.GetAsync(modulePath);
        // Packages are looked up by package name, so the target and each reference must be names
        // known to the loaded module.
        var targetProjectInfo = module.Packages[targetProject];

        // References are added one at a time in argument order, each with an empty dictionary of
        // extra options.
        foreach (var referenceProject in referenceProjects)
        {
            var referenceProjectInfo = module.Packages[referenceProject];

            await _packageManager.AddReferenceAsync(
                targetProjectInfo.Path,
                referenceProjectInfo.Path,
                new Dictionary<string, string>());
        }
    }

    /// <summary>
    /// Takes the first .abppkg file in the current directory only, not in subfolders, and strips
    /// its extension, so "Volo.Crm.Application.abppkg" gives "Volo.Crm.Application". It returns
    /// null when there is no such file.
    /// </summary>
    private string? FindTargetProject()
    {
        var file = FileSystem.Directory.GetFiles(FileSystem.Directory.GetCurrentDirectory(), "*.abppkg", System.IO.SearchOption.TopDirectoryOnly).FirstOrDefault();
        if (file is null)
        {
            return null;
        }

        var fileName = FileSystem.Path.GetFileName(file);
        if (fileName is null)
        {
            return null;
        }

        return fileName.RemovePostFix(".abppkg");
    }

    /// <summary>
    /// Throws AbpStudioException with the ModuleNotFound code when no .abpmdl file is found, which
    /// ends ExecuteAsync.
    /// </summary>
    private string FindModulePath()
    {
        var modulePath = Helpers.PathHelper.FindFileUpwards(FileSystem, "*.abpmdl");
        if (modulePath == null)
        {
            throw new AbpStudioException("AbpStudio:ModuleNotFound");
        }

        return modulePath;
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();

        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  add-package-ref Volo.Crm.Domain -t Volo.Crm.Application ");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  add-package-ref Volo.Crm.Application");
        sb.AppendLine("  add-package-ref Volo.Crm.Application -t Volo.Crm.HttpApi.Host ");
        sb.AppendLine("  add-package-ref \"Volo.Crm.Application Volo.Crm.EntityFrameworkCore\" -t Volo.Crm.HttpApi.Host ");

        return sb.ToString();
    }
    
    public static string GetShortDescription()
    {
        return "Adds project reference from one or more packages to a package.";
    }

    /// <summary>
    /// Option names are passed as a short/long pair to GetOrNull, so either -t or --target-project
    /// is accepted.
    /// </summary>
    public static class Options
    {
        public static class Target
        {
            public const string Short = "t";
            public const string Long = "target-project";
        }
    }
}
