/*
 * Implements the analyse console command: it decides which packages to analyse and hands them to
 * the package analyser, together with the flags read from the command line. GetPackagesAsync first
 * looks for a package file in the current directory alone. Only when there is none does it fall
 * back to the module file found upwards and load each of that module's packages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Analyzing;
using Volo.Abp.Studio.Helpers;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Packages;
using TemplateOptions = Volo.Abp.Studio.Cli.SolutionTemplates.Common.SolutionTemplateCliServiceExtensions.Options;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Analyses the package in the current directory, or every package of the module found upwards
/// from it.
/// </summary>
public class AnalyseCommand : StudioConsoleCommandBase
{
    private readonly IStudioPackageAnalyzer _packageAnalyzer;
    private readonly IModuleStore _moduleStore;
    private readonly IPackageStore _packageStore;

    public AnalyseCommand(
        IStudioPackageAnalyzer packageAnalyzer,
        IModuleStore moduleStore,
        IPackageStore packageStore)
    {
        _packageAnalyzer = packageAnalyzer;
        _moduleStore = moduleStore;
        _packageStore = packageStore;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var packages = await GetPackagesAsync();

        Logger.LogInformation("Analysing {Count} package(s)...", packages.Count);

        // Build is on when either -b or --build is present, with no value needed. The analyser
        // version accepts either form. The Studio repository path is read only under its long name
        // from the solution template options.
        await _packageAnalyzer.AnalyzeAsync(
            packages,
            build: commandLineArgs.Options.ContainsKey(Options.Build.Short) || commandLineArgs.Options.ContainsKey(Options.Build.Long),
            version: commandLineArgs.Options.GetOrNull(Options.Version.Short, Options.Version.Long),
            studioRepositoryPath: commandLineArgs.Options.GetOrNull(TemplateOptions.AbpStudioRepositoryLocalPath.Long));

        Logger.LogInformation("Analysis completed.");
    }

    private async Task<List<PackageInfo>> GetPackagesAsync()
    {
        var packageFile = FileSystem.Directory
            .GetFiles(FileSystem.Directory.GetCurrentDirectory(), "*.abppkg", SearchOption.TopDirectoryOnly)
            .FirstOrDefault();

        // A package file in the current directory wins over any module: only that one package is
        // analysed, and subdirectories are not searched. With several .abppkg files, only the
        // first one GetFiles returns is used.
        if (packageFile != null)
        {
            return [await _packageStore.GetAsync(packageFile)];
        }

        // Finding no package file and no module file upwards ends the command with an exception
        // before anything is analysed.
        var modulePath = PathHelper.FindFileUpwards(FileSystem, "*.abpmdl") ??
                         throw new AbpStudioException("AbpStudio:ModuleNotFound");

        var packages = new List<PackageInfo>();
        // Packages are loaded one at a time, each from the path stored in its module entry.
        foreach (var package in (await _moduleStore.GetAsync(modulePath)).Packages)
        {
            packages.Add(await _packageStore.GetAsync(package.Value.Path));
        }

        return packages;
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp analyse [options]");
        sb.AppendLine("");
        sb.AppendLine("Analyses the package in the current folder, or all packages of the module.");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("");
        sb.AppendLine("-b|--build                                  (builds the packages before analysing)");
        sb.AppendLine("-v|--version <version>                      (ABP version of the analyser)");
        sb.AppendLine("");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Analyses the packages of a module.";
    }

    /// <summary>
    /// Short and long option names; ExecuteAsync accepts either form of each.
    /// </summary>
    public static class Options
    {
        public static class Build
        {
            public const string Short = "b";
            public const string Long = "build";
        }

        public static class Version
        {
            public const string Short = "v";
            public const string Long = "version";
        }
    }
}
