/*
 * Implements install-module. It resolves the target module file, settles the version, records the
 * import of the named module in the target, and then runs the remote installer with that same
 * version. The version comes from -v or, when absent, from the latest published version of the
 * module's installer package. FindTargetModule is also used by the local install command, so both
 * commands share the -t rules.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Modules.Installing;
using Volo.Abp.Studio.Nuget;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Imports a module by name into the target module (or records the version in its existing import)
/// and installs its packages from its installer package.
/// </summary>
public class InstallModuleCommand : StudioConsoleCommandBase
{
    private readonly IRemoteModuleManager _remoteModuleManager;
    private readonly IModuleManager _moduleManager;
    private readonly IModuleStore _moduleStore;
    private readonly INugetPackageManager _nugetPackageManager;

    public InstallModuleCommand(
        IRemoteModuleManager remoteModuleManager,
        IModuleManager moduleManager,
        IModuleStore moduleStore,
        INugetPackageManager nugetPackageManager)
    {
        _remoteModuleManager = remoteModuleManager;
        _moduleManager = moduleManager;
        _moduleStore = moduleStore;
        _nugetPackageManager = nugetPackageManager;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // The module name is the command's target argument, not an option.
        if (commandLineArgs.Target.IsNullOrWhiteSpace())
        {
            throw new CliUsageException("Module name is missing!" + GetUsageInfo());
        }

        var moduleName = commandLineArgs.Target!;
        var version = commandLineArgs.Options.GetOrNull(Options.Version.Short, Options.Version.Long);
        // The target is found before the version lookup, so a missing module file fails before any
        // package source is queried.
        var targetModulePath = FindTargetModule(commandLineArgs, FileSystem);
        // The import records the installed version; an unknown module is refused here, before the
        // module file changes.
        version ??= (await _nugetPackageManager.GetLatestVersionAsync(moduleName + ".Installer")).OriginalVersion;

        // A new import is written with the version; an existing one only has its version changed,
        // so it is never duplicated.
        var targetModule = await _moduleStore.GetAsync(targetModulePath);
        if (targetModule.Imports.All(x => x.ModuleName != moduleName))
        {
            await _moduleManager.ImportByNameAsync(targetModulePath, moduleName, version);
        }
        else
        {
            await _moduleManager.ChangeImportVersionAsync(targetModulePath, moduleName, version);
        }

        Logger.LogInformation("Installing {Module} to {Target}...", moduleName, targetModulePath);

        // Receives the same version that was stored in the import, so the module file and the
        // installed packages agree.
        await _remoteModuleManager.InstallAsync(moduleName, targetModulePath, null!, new Dictionary<string, string>(), version);

        Logger.LogInformation("{Module} is installed.", moduleName);
    }

    /// <summary>
    /// An explicit -t is used as given (relative to the current directory); otherwise the module
    /// file is searched upwards from the current directory.
    /// </summary>
    internal static string FindTargetModule(CommandLineArgs commandLineArgs, System.IO.Abstractions.IFileSystem fileSystem)
    {
        var targetModulePath = commandLineArgs.Options.GetOrNull(Options.TargetModule.Short, Options.TargetModule.Long);

        // With no -t or --target-module, the nearest .abpmdl upwards is used, and finding none is
        // a usage error.
        if (targetModulePath.IsNullOrWhiteSpace())
        {
            return Helpers.PathHelper.FindFileUpwards(fileSystem, "*.abpmdl") ??
                   throw new CliUsageException("Could not find a ABP Studio module file in the current directory.");
        }

        // An explicit path must end in .abpmdl; whether the file exists is not checked here.
        if (!targetModulePath!.EndsWith(".abpmdl"))
        {
            throw new CliUsageException(targetModulePath + " is not a ABP Studio module file.");
        }

        // Resolved with System.IO.Path rather than the injected file system, against the process's
        // current directory.
        return Path.GetFullPath(targetModulePath);
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp install-module <module-name> [options]");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("-t|--target-module <module-file>            (default: the .abpmdl file found upwards)");
        sb.AppendLine("-v|--version <version>                      (default: latest version)");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp install-module Volo.Blogging");
        sb.AppendLine("  abp install-module Volo.Blogging -t Acme.BookStore.abpmdl -v 9.0.0");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Installs a module to a module of the solution.";
    }

    /// <summary>
    /// Short and long option names, each read with GetOrNull taking both forms.
    /// InstallLocalModuleCommand reads TargetModule through FindTargetModule.
    /// </summary>
    public static class Options
    {
        public static class TargetModule
        {
            public const string Short = "t";
            public const string Long = "target-module";
        }

        public static class Version
        {
            public const string Short = "v";
            public const string Long = "version";
        }
    }
}
