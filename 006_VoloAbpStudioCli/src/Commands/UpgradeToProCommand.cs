/*
 * Upgrades a solution to ABP Pro packages for an accepted license type. ExecuteAsync resolves the
 * target directory, requires a .abpmdl module file there, and requires an explicit template type.
 * It then uses that template type to get an availability checker and an upgrader from their
 * factories. The checker must report that an upgrade is available before the upgrader is built.
 * The optional module flags are copied onto the upgrade context just before UpgradeAsync runs, and
 * every failure earlier on is thrown as a CLI usage exception, so UpgradeAsync is reached only
 * when all checks pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Licensing;
using Volo.Abp.Studio.Modifying.Upgrading;
using Volo.Abp.Studio.Modifying.Upgrading.Availability;

namespace Volo.Abp.Studio.Cli.Commands;

public class UpgradeToProCommand : StudioConsoleCommandBase
{
    public const string Name = "upgrade";
    
    private readonly SolutionUpgraderFactory _solutionUpgraderFactory;
    private readonly SolutionUpgradeAvailabilityFactory _solutionUpgradeAvailabilityFactory;
    private readonly IServiceProvider _serviceProvider;

    public UpgradeToProCommand(
        SolutionUpgraderFactory solutionUpgraderFactory,
        SolutionUpgradeAvailabilityFactory solutionUpgradeAvailabilityFactory,
        IServiceProvider serviceProvider)
    {
        _solutionUpgraderFactory = solutionUpgraderFactory;
        _solutionUpgradeAvailabilityFactory = solutionUpgradeAvailabilityFactory;
        _serviceProvider = serviceProvider;
        // The lowest accepted license type, set here on the base class; ExecuteAsync calls
        // ThrowIfNotAccessible before reading any argument.
        MinAcceptableLicenseType = StudioLicenseType.Commercial;
    }
    
    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        ThrowIfNotAccessible();
        
        // --path (-p) defaults to the current directory. Only its top level is searched, so a
        // module file in a subfolder is not found and the command stops with a usage error.
        var directoryArgument = commandLineArgs.Options.GetOrNull(Options.Path.Short, Options.Path.Long) ??
                                Directory.GetCurrentDirectory();

        var moduleFile = Directory.GetFiles(directoryArgument, "*.abpmdl", SearchOption.TopDirectoryOnly).FirstOrDefault();
        if (moduleFile == null)
        {
            throw new CliUsageException("Directory doesn't contain a ABP Studio module file.");
        }
        
        // The template is not detected from the files; without -t or --template, the command stops
        // here.
        var templateType = commandLineArgs.Options.GetOrNull(Options.Template.Short, Options.Template.Long);
        if (templateType == null)
        {
            throw new CliUsageException("Template type could not be detected. You can specify it using `--template` parameter.");
        }
        
        // Both factories are keyed by the same template string. A null result from either one
        // means there is no upgrade support for that template.
        var solutionUpgradeAvailabilityChecker = _solutionUpgradeAvailabilityFactory.Create(_serviceProvider, templateType);
        if (solutionUpgradeAvailabilityChecker == null)
        {
            throw new CliUsageException("Upgrade is not available for this template type.");
        }
        
        var isAvailable = await solutionUpgradeAvailabilityChecker.CheckAsync(new SolutionUpgradeAvailabilityContext(
            directoryArgument
        ));
        
        // A false result is reported as the solution already being Pro, and the upgrader is never
        // created.
        if (!isAvailable)
        {
            throw new CliUsageException("Solution is already Pro.");
        }
        
        var solutionUpgrader = _solutionUpgraderFactory.Create(_serviceProvider, templateType);
        if (solutionUpgrader == null)
        {
            throw new CliUsageException("Upgrade is not available for this template type.");
        }

        var context = new SolutionUpgradeContext(
            directoryArgument,
            moduleFile,
            templateType
        );
        
        SetOptionalModules(context, commandLineArgs);
        
        await solutionUpgrader.UpgradeAsync(context);
    }  

    /// <summary>
    /// Each flag becomes true when its long option key is present, whatever value it carries; for
    /// example, "--gdpr" sets InstallGdpr and leaves the other four false. No short forms are
    /// defined for these options.
    /// </summary>
    private void SetOptionalModules(SolutionUpgradeContext context, CommandLineArgs commandLineArgs)
    {
        context.InstallAuditLoggingUi = commandLineArgs.Options.ContainsKey(Options.AuditLoggingUi.Long);
        context.InstallGdpr = commandLineArgs.Options.ContainsKey(Options.Gdpr.Long);
        context.InstallLanguageManagement = commandLineArgs.Options.ContainsKey(Options.LanguageManagement.Long);
        context.InstallTextTemplateManagement = commandLineArgs.Options.ContainsKey(Options.TextTemplateManagement.Long);
        context.InstallOpenIddictPro = commandLineArgs.Options.ContainsKey(Options.OpenIddictPro.Long);
    }
    
    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp upgrade [-t <template-name>] [-p <path>]");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp upgrade -t app");
        sb.AppendLine("  abp upgrade -t app-nolayers");

        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Upgrades solution to ABP Pro packages.";
    }
    
    public static class Options
    {
        public static class AuditLoggingUi
        {
            public const string Long = "audit-logging-ui";
        }
        
        public static class Gdpr
        {
            public const string Long = "gdpr";
        }
        
        public static class LanguageManagement
        {
            public const string Long = "language-management";
        }
        
        public static class TextTemplateManagement
        {
            public const string Long = "text-template-management";
        }
        
        public static class OpenIddictPro
        {
            public const string Long = "openiddict-pro";
        }
        
        public static class Path
        {
            public const string Short = "p";
            public const string Long = "path";
        }
        
        public static class Template
        {
            public const string Short = "t";
            public const string Long = "template";
        }
    }
}
