/*
 * Creates a package inside an ABP Studio module through IModuleManager.CreatePackageAsync.
 * ExecuteAsync resolves the .abpmdl module path, the required template and the package name, which
 * defaults from the module name and template. It also reads an optional folder. Every other
 * command option is forwarded unchanged, with the keys of these four options removed. Two
 * telemetry activities wrap the whole run and end when it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Internal.Telemetry;
using Volo.Abp.Studio.Modules;
using Volo.Abp.Studio.Package;
using Volo.Abp.Studio.Telemetry.Attributes;

namespace Volo.Abp.Studio.Cli.Commands;

[SendsTelemetry(TrackNameRequiredGroups = [1])]
public class NewPackageCommand : StudioConsoleCommandBase
{
    private readonly IModuleManager _moduleManager;
    private readonly ITelemetryService _telemetryService;

    public static class Options
    {
        public static class Template
        {
            public const string Short = "t";
            public const string Long = "template";
        }
        
        public static class Name
        {
            public const string Short = "n";
            public const string Long = "name";
        }
        
        public static class ModuleFilePath
        {
            public const string Short = "m";
            public const string Long = "module-file";
        }
        
        public static class Folder
        {
            public const string Short = "f";
            public const string Long = "folder";
        }
    }

    public NewPackageCommand(IModuleManager moduleManager, ITelemetryService telemetryService)
    {
        _moduleManager = moduleManager;
        _telemetryService = telemetryService;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // Both activities stay open for the whole run. They are disposed in reverse order when the
        // method exits, whether it succeeds or throws.
        await using var _ = _telemetryService.TrackActivityAsync("AbpCli.Comands.NewPackage");

        await using var __ = _telemetryService.TrackActivityAsync("AbpCli.Comands.AddPackage");
        
        // The module path is resolved first, so a missing or ambiguous module is reported before a
        // missing template.
        var modulePath = GetModulePath(commandLineArgs);
        
        var template = GetTemplate(commandLineArgs);
        
        var moduleName = ModuleHelper.GetNameFromPath(modulePath);
        
        var name = GetName(commandLineArgs, moduleName, template);
        
        // The folder is optional and is passed on as null when absent.
        var folder = commandLineArgs.Options.GetOrNull(Options.Folder.Short, Options.Folder.Long);

        await _moduleManager.CreatePackageAsync(
            modulePath: modulePath, 
            templateName: template, 
            name: name,
            folder: folder,
            options: GetOptionsExcludingStandardParameters(commandLineArgs),
            analyze: true);
    }

    /// <summary>
    /// Only a null or empty name triggers the default, which PackageTypes derives from the module
    /// name and template name. The ! only silences the nullable warning, since that branch has
    /// already ruled null out.
    /// </summary>
    private static string GetName(CommandLineArgs commandLineArgs, string moduleName, string templateName)
    {
        var name = commandLineArgs.Options.GetOrNull(Options.Name.Short, Options.Name.Long);
            
        if (name.IsNullOrEmpty())
        {
            return PackageTypes.CalculateDefaultPackageNameForModule(moduleName, templateName);
        }
            
        return name!;
    }
    
    /// <summary>
    /// The template has no default: a null or empty value throws an AbpStudioException with a
    /// localization code instead of a usage error.
    /// </summary>
    private static string GetTemplate(CommandLineArgs commandLineArgs)
    {
        var template = commandLineArgs.Options.GetOrNull(Options.Template.Short, Options.Template.Long);

        if (template.IsNullOrEmpty())
        {
            throw new AbpStudioException("AbpStudio:PackageTemplateNotSpecified");
        }

        return template;
    }
        
    /// <summary>
    /// With no -m/--module-file, the current directory must hold exactly one *.abpmdl at its top
    /// level. None throws ModuleNotFound and two or more throw ModuleNotSpecified. A found file
    /// already has a full path, so only a user-given relative path is combined with the current
    /// directory.
    /// </summary>
    private string GetModulePath(CommandLineArgs commandLineArgs)
    {
        var modulePath = commandLineArgs.Options.GetOrNull(Options.ModuleFilePath.Short, Options.ModuleFilePath.Long);

        if (modulePath == null)
        {
            var moduleFiles = FileSystem.Directory.GetFiles(FileSystem.Directory.GetCurrentDirectory(), "*.abpmdl", SearchOption.TopDirectoryOnly);

            if (!moduleFiles.Any())
            {
                throw new AbpStudioException("AbpStudio:ModuleNotFound");
            }

            if (moduleFiles.Length > 1)
            {
                throw new AbpStudioException("AbpStudio:ModuleNotSpecified");
            }

            modulePath = moduleFiles.First();
        }
        else if (!FileSystem.Path.IsPathRooted(modulePath))
        {
            modulePath = FileSystem.Path.Combine(FileSystem.Directory.GetCurrentDirectory(), modulePath);
        }

        return modulePath;
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");

        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp new-package ");
        sb.AppendLine("");

        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp new-package --name MyCompanyName.Crm.Identity.Users -t lib.mvc --folder users");

        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Creates a new package in a module.";
    }

    /// <summary>
    /// Works on a copy so commandLineArgs keeps every option. Both the short and the long key of
    /// each consumed option are removed. Example: "-t lib.mvc -n A.B --ui x" forwards only "ui"
    /// with value "x".
    /// </summary>
    private static Dictionary<string, string> GetOptionsExcludingStandardParameters(CommandLineArgs commandLineArgs)
    {
        var options = new Dictionary<string, string>(commandLineArgs.Options);
            
        options.Remove(Options.Template.Long);
        options.Remove(Options.Template.Short);

        options.Remove(Options.Name.Long);
        options.Remove(Options.Name.Short);

        options.Remove(Options.ModuleFilePath.Long);
        options.Remove(Options.ModuleFilePath.Short);

        options.Remove(Options.Folder.Long);
        options.Remove(Options.Folder.Short);

        return options;
    }
}
