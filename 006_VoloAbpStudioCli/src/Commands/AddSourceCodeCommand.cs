/*
 * Brings a module's source code into an ABP Studio solution so that its package references become
 * project references. ExecuteAsync resolves the target .abpmdl and .abpsln files from options or
 * from the file system. It normalizes the module name and asks the master module explorer for the
 * module and its nested master modules. GetTargetPaths builds one output folder per module, and
 * the converter receives all of it. Exceptions from exploring and converting are logged rather
 * than rethrown. Exceptions thrown while resolving the solution are not caught here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Modules.Installing;
using Volo.Abp.Studio.Modules.Remote;

namespace Volo.Abp.Studio.Cli.Commands;

public class AddSourceCodeCommand : StudioConsoleCommandBase
{
    private readonly IRemoteModuleStore _remoteModuleStore;
    private readonly IRemoteToLocalModuleConverter _remoteToLocalModuleConverter;
    private readonly IMasterModuleExplorer _masterModuleExplorer;

    public AddSourceCodeCommand(
        IRemoteModuleStore remoteModuleStore, 
        IRemoteToLocalModuleConverter remoteToLocalModuleConverter, 
        IMasterModuleExplorer masterModuleExplorer)
    {
        _remoteModuleStore = remoteModuleStore;
        _remoteToLocalModuleConverter = remoteToLocalModuleConverter;
        _masterModuleExplorer = masterModuleExplorer;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        if (commandLineArgs.Target is null)
        {
            Logger.LogError("Please specify a module.");
            return;
        }


        // FindTargetSolution runs outside the try block, so its CliUsageException propagates to
        // the caller instead of being logged.
        var targetModulePath = FindTargetModule(commandLineArgs);
        var targetSolutionPath = FindTargetSolution(commandLineArgs);

        if (string.IsNullOrEmpty(targetModulePath) || string.IsNullOrEmpty(targetModulePath))
        {
            Logger.LogError("Target module or solution is not found!");
            return;
        }

        // Only the presence of --add-to-solution-file matters; its value is ignored and no short
        // form is checked.
        var addToSolutionFile = commandLineArgs.Options.ContainsKey(Options.AddToSolutionFile.Long);
        // Resolved before the try block; a module missing from remote stores only produces a
        // warning, and the command still continues.
        var moduleName = await GetModuleName(commandLineArgs);

        try
        {
            var module = await _masterModuleExplorer.FindAsync(
                targetModulePath: targetModulePath,
                referenceModuleName: moduleName);

            // Output folders are computed before conversion so the converter gets the full map for
            // the module tree in one call.
            var targetPaths = GetTargetPaths(targetModulePath, module, addToSolutionFile);

            await _remoteToLocalModuleConverter.ConvertAsync(targetSolutionPath, targetModulePath, module, targetPaths);

        }
        catch (System.Exception ex)
        {
            Logger.LogException(ex);
        }
    }

    /// <summary>
    /// Maps each module name in the tree to its own output folder under a "modules" folder next to
    /// the .abpmdl file. For example, "/src/App/App.abpmdl" with module
    /// "Volo.Abp.FeatureManagement" gives "/src/App/modules/Volo.Abp.FeatureManagement". Nested
    /// master modules are placed flat in the same "modules" folder, not inside their parent.
    /// </summary>
    private Dictionary<string, ReplaceWithSourceCodeOptions> GetTargetPaths(
        string targetModulePath,
        MasterModuleInfo module,
        bool addToSolutionFile)
    {
        var result = new Dictionary<string, ReplaceWithSourceCodeOptions>()
        {
            {
                module.Name, new ReplaceWithSourceCodeOptions
                {
                    OutputFolder = Path.Combine(Path.GetDirectoryName(targetModulePath)!, "modules", module.Name),
                    AddToSolutionFile = addToSolutionFile
                }
            }
        };

        foreach (var masterModule in module.MasterModules)
        {
            // Recurses into each nested master module and merges the results. If a module name is
            // reached twice, ToDictionary throws on the duplicate key, and the catch in
            // ExecuteAsync logs it.
            result = result
                .Concat(GetTargetPaths(targetModulePath, masterModule, addToSolutionFile))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        return result;
    }

    /// <summary>
    /// The -t/--target-module option wins. Otherwise the given directory, or the current one, must
    /// contain exactly one .abpmdl file at its top level.
    /// </summary>
    private string? FindTargetModule(CommandLineArgs commandLineArgs, string directory = null)
    {
        var result = commandLineArgs.Options.GetOrNull(Options.TargetModule.Short, Options.TargetModule.Long);
        if (result != null)
        {
            return result;
        }

        directory = directory ?? FileSystem.Directory.GetCurrentDirectory();

        var modulePaths = FileSystem.Directory.GetFiles(directory, "*.abpmdl", SearchOption.TopDirectoryOnly).ToList();
        if (!modulePaths.Any() || modulePaths.Count > 1)
        {
            // Not found or FOUND MORE than ONE module!
            return null;
        }

        return modulePaths.First();
    }

    /// <summary>
    /// Without the option, it searches upward for an .abpsln file. An explicit value must end with
    /// ".abpsln". Both failures throw CliUsageException, so a returned value is never null or
    /// blank.
    /// </summary>
    private string? FindTargetSolution(CommandLineArgs commandLineArgs)
    {
        var targetSolution = commandLineArgs.Options.GetOrNull(Options.TargetSolution.Short,
            Options.TargetSolution.Long);

        if (targetSolution.IsNullOrWhiteSpace())
        {
            targetSolution = Helpers.PathHelper.FindFileUpwards(FileSystem, "*.abpsln");
            if (targetSolution == null)
            {
                throw new CliUsageException("Could not find a ABP Studio solution file in the current directory.");
            }
        }
        else if (!targetSolution.EndsWith(".abpsln"))
        {
            throw new CliUsageException(targetSolution + " is not a ABP Studio solution file.");
        }

        return targetSolution;
    }

    /// <summary>
    /// Strips a trailing ".Installer", so "Volo.Abp.FeatureManagement.Installer" becomes
    /// "Volo.Abp.FeatureManagement". The caller has already ensured that Target is not null.
    /// </summary>
    private async Task<string> GetModuleName(CommandLineArgs commandLineArgs)
    {
        var moduleName = commandLineArgs.Target!.EndsWith(".Installer")
            ? commandLineArgs.Target.RemovePostFix(".Installer")
            : commandLineArgs.Target;

        // Existence on remote stores is only advisory here; the explorer call decides whether the
        // module can actually be used.
        var existsRemote = await _remoteModuleStore.ExistsAsync(moduleName);
        if (!existsRemote)
        {
            Logger.LogWarning($"Module \"{moduleName}\" could not be found on remote stores.");
        }

        return moduleName;
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  add-source <MODULE-NAME>");
        sb.AppendLine("");
        sb.AppendLine("Example:");
        sb.AppendLine("");
        sb.AppendLine("  add-source Volo.Abp.FeatureManagement");
        return sb.ToString();
    }
    
    public static string GetShortDescription()
    {
        return "Downloads the source code and replaces package references with project references.";
    }

    public static class Options
    {
        public static class AddToSolutionFile
        {
            public const string Long = "add-to-solution-file";
        }

        public static class TargetModule
        {
            public const string Short = "t";
            public const string Long = "target-module";
        }

        public static class TargetSolution
        {
            public const string Short = "s";
            public const string Long = "target-solution";
        }
    }
}
