/*
 * Implements install-local-module. It checks the given module file, finds the target module, makes
 * sure the target imports the reference module, and then runs the local installer. The target is
 * located with InstallModuleCommand.FindTargetModule, so -t and --target-module are read under
 * that command's option names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Modules.Installing;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Imports a module by its local .abpmdl path into the target module (unless it is imported
/// already) and references its packages from the matching packages of the target.
/// </summary>
public class InstallLocalModuleCommand : StudioConsoleCommandBase
{
    private readonly ILocalModuleInstaller _localModuleInstaller;
    private readonly IModuleManager _moduleManager;
    private readonly IModuleStore _moduleStore;

    public InstallLocalModuleCommand(
        ILocalModuleInstaller localModuleInstaller,
        IModuleManager moduleManager,
        IModuleStore moduleStore)
    {
        _localModuleInstaller = localModuleInstaller;
        _moduleManager = moduleManager;
        _moduleStore = moduleStore;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // The path must end in .abpmdl, compared case-sensitively, before the file system is
        // touched.
        if (commandLineArgs.Target.IsNullOrWhiteSpace() || !commandLineArgs.Target!.EndsWith(".abpmdl"))
        {
            throw new CliUsageException("Path of the module file (.abpmdl) is missing!" + GetUsageInfo());
        }

        // A relative path resolves against the current directory, and the existence check uses
        // that same absolute path.
        var referenceModulePath = FileSystem.Path.GetFullPath(commandLineArgs.Target);
        if (!FileSystem.File.Exists(referenceModulePath))
        {
            throw new CliUsageException("Module file not found: " + referenceModulePath);
        }

        var targetModulePath = InstallModuleCommand.FindTargetModule(commandLineArgs, FileSystem);
        // The import name is the file name without its extension: modules/Acme.Crm/Acme.Crm.abpmdl
        // gives Acme.Crm.
        var referenceModuleName = FileSystem.Path.GetFileName(referenceModulePath).RemovePostFix(".abpmdl");

        var targetModule = await _moduleStore.GetAsync(targetModulePath);
        // An import already present under that name is left as it is, so running the command twice
        // does not import twice.
        if (targetModule.Imports.All(x => x.ModuleName != referenceModuleName))
        {
            await _moduleManager.ImportByPathAsync(targetModulePath, referenceModulePath);
        }

        Logger.LogInformation("Installing {Module} to {Target}...", referenceModuleName, targetModulePath);

        // Runs in both cases, once the import exists, whether it was just added or already there.
        await _localModuleInstaller.InstallAsync(targetModulePath, referenceModulePath, null!, new Dictionary<string, string>());

        Logger.LogInformation("{Module} is installed.", referenceModuleName);
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp install-local-module <module-file-path> [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("-t|--target-module <module-file>            (default: the .abpmdl file found upwards)");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp install-local-module modules/Acme.Crm/Acme.Crm.abpmdl");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Installs a local module to a module of the solution.";
    }
}
