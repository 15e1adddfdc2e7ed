/*
 * Extends the library update command with ABP Studio steps. After the delegated package update, it
 * looks for a .abpmdl module file and a .abpsln solution file, and has the module and solution
 * managers adjust their versions. The two lookups are independent, so each adjustment is skipped
 * only when its own file is not found. Both run only after the package update has completed. Help
 * text and the short description are taken from the library update command.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Commands;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Solutions;

namespace Volo.Abp.Studio.Cli.Commands;

public class StudioUpdateCommand : StudioConsoleCommandBase
{
    private readonly UpdateCommand _abpUpdateCommand;
    private readonly IModuleManager _moduleManager;
    private readonly ISolutionManager _solutionManager;

    public StudioUpdateCommand(
        UpdateCommand abpUpdateCommand,
        IModuleManager moduleManager,
        ISolutionManager solutionManager)
    {
        _abpUpdateCommand = abpUpdateCommand;
        _moduleManager = moduleManager;
        _solutionManager = solutionManager;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // Both flags are forced to "true" on the shared argument object, replacing any value the
        // user passed for those keys, before the delegated update receives it.
        commandLineArgs.Options["nuget"] = "true";
        commandLineArgs.Options["npm"] = "true";
        
        await _abpUpdateCommand.ExecuteAsync(commandLineArgs);

        var modulePath = await FindModulePathAsync(commandLineArgs);

        if (!modulePath.IsNullOrWhiteSpace())
        {
            Logger.LogInformation("Adjusting import versions...");
            await _moduleManager.AdjustImportVersionsAsync(modulePath);
        }
        
        var abpSolutionPath = await FindAbpSolutionPathAsync(commandLineArgs);

        if (!abpSolutionPath.IsNullOrWhiteSpace())
        {
            Logger.LogInformation("Adjusting package versions in abpsln...");
            await _solutionManager.AdjustVersionsAsync(abpSolutionPath);
        }
    }

    /// <summary>
    /// With no --solution-name, the current directory is searched. A name ending in ".abpmdl" is
    /// returned unchecked. Any other value is treated as a path whose directory is searched, a
    /// relative one from the current directory. For example, "C:\work\Acme\Acme.sln" searches
    /// "C:\work\Acme", and "Acme.sln" the current directory.
    /// </summary>
    private async Task<string?> FindModulePathAsync(CommandLineArgs commandLineArgs)
    {
        var moduleName = commandLineArgs.Options.GetOrNull(
            "sn",
            "solution-name"
        );

        if (moduleName == null)
        {
            return FileSystem.Directory.GetFiles(FileSystem.Directory.GetCurrentDirectory(), "*.abpmdl", SearchOption.TopDirectoryOnly).FirstOrDefault();
        }

        // The suffix check is case-sensitive, so "Acme.ABPMDL" is treated as a path and its
        // directory is searched.
        if (moduleName.EndsWith(".abpmdl"))
        {
            return moduleName;
        }
        
        return FileSystem.Directory.GetFiles(FileSystem.Path.GetDirectoryName(FileSystem.Path.GetFullPath(moduleName))!, "*.abpmdl", SearchOption.TopDirectoryOnly).FirstOrDefault();
    }    
    
    /// <summary>
    /// An --abp-solution (-abpsln) value is returned exactly as given, without checking that it
    /// exists or ends in .abpsln. Without that option, the first .abpsln at the top level of the
    /// current directory is used, or null if there is none.
    /// </summary>
    private async Task<string?> FindAbpSolutionPathAsync(CommandLineArgs commandLineArgs)
    {
        var abpSolutionPath = commandLineArgs.Options.GetOrNull(
            Options.AbpSolution.Short,
            Options.AbpSolution.Long
        );

        if (abpSolutionPath == null)
        {
            return FileSystem.Directory.GetFiles(FileSystem.Directory.GetCurrentDirectory(), "*.abpsln", SearchOption.TopDirectoryOnly).FirstOrDefault();
        }

        return abpSolutionPath;
    }    

    public override string GetUsageInfo()
    {
        return _abpUpdateCommand.GetUsageInfo();
    }

    public static string GetShortDescription()
    {
        return UpdateCommand.GetShortDescription();
    }
    
    /// <summary>
    /// Option keys for the solution file lookup; the module lookup uses the literal "sn" and
    /// "solution-name" keys instead.
    /// </summary>
    public static class Options
    {
        public static class AbpSolution
        {
            public const string Short = "abpsln";
            public const string Long = "abp-solution";
        }
    }
}
