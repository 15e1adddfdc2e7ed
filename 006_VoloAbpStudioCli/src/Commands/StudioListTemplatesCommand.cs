using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Cli.Args;
using Volo.Abp.Localization;
using Volo.Abp.Studio.SolutionTemplates;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Builds a two-section text table, solution templates and then module templates, from the
/// configured template options. The whole table is emitted as one information log entry. Each row
/// pads the name and the localized title to fixed column widths, followed by the documentation
/// link.
/// </summary>
public class StudioListTemplatesCommand : StudioConsoleCommandBase
{
    /// <summary>
    /// Name column width. PadRight never truncates, so a name of 36 or more characters pushes the
    /// following columns right on that row.
    /// </summary>
    protected const int TemplateNameSpaceLength = 36;

    protected const int TemplateDisplayNameSpaceLength = 32;

    protected AbpStudioSolutionTemplateOptions Options { get; }

    protected IStringLocalizerFactory StringLocalizerFactory { get; }

    public StudioListTemplatesCommand(
        IOptions<AbpStudioSolutionTemplateOptions> options,
        IStringLocalizerFactory stringLocalizerFactory)
    {
        Options = options.Value;
        StringLocalizerFactory = stringLocalizerFactory;
    }

    public override Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // The table text is preceded by two line breaks.
        var output = new StringBuilder(Environment.NewLine + Environment.NewLine);

        FillSolutionTemplates(output);
        output.AppendLine();
        FillModuleTemplates(output);

        // Passed as an argument to a message template instead of as the template itself, so braces
        // in template names or links are not treated as placeholders.
        Logger.LogInformation("{Output}", output.ToString());

        return Task.CompletedTask;
    }

    protected virtual void FillSolutionTemplates(StringBuilder output)
    {
        output.AppendLine("Solution Templates".PadRight(TemplateNameSpaceLength) +
                   "Template Name".PadRight(TemplateDisplayNameSpaceLength) +
                   "Document Url");
        
        output.AppendLine("------------------".PadRight(TemplateNameSpaceLength) +
                          "-------------".PadRight(TemplateDisplayNameSpaceLength) +
                          "------------");

        var solutionTemplates = Options.Templates.Select(x => x.Value);

        foreach (var template in solutionTemplates)
        {
            // A null Name makes the first column empty with no padding, so that row's title starts
            // at the left margin. The title is localized through the injected factory.
            output.AppendLine(
                $"{template.Name?.PadRight(TemplateNameSpaceLength)}" +
                $"{template.Title.Localize(StringLocalizerFactory).Value.PadRight(TemplateDisplayNameSpaceLength)}" +
                $"{template.LinkToDocumentation}");
        }
    }

    protected virtual void FillModuleTemplates(StringBuilder output)
    {
        output.AppendLine("Module Templates".PadRight(TemplateNameSpaceLength) +
                   "Template Name".PadRight(TemplateDisplayNameSpaceLength) +
                   "Document Url");
        
        output.AppendLine("----------------".PadRight(TemplateNameSpaceLength) +
                          "-------------".PadRight(TemplateDisplayNameSpaceLength) +
                          "------------");

        var moduleTemplates = Options.ModuleTemplates.Select(x => x.Value);
        
        // Module templates can also be registered under each solution template, in addition to the
        // top-level ModuleTemplates collection.
        var solutionAndModuleTemplates = Options.Templates
                                                .SelectMany(x => x.Value.Modules)
                                                .Select(x => x.Value);
        
        // Union lists the standalone module templates first and drops duplicates by the template
        // type's equality. The same instance registered in both places therefore appears once.
        var combinedModuleTemplates = moduleTemplates.Union(solutionAndModuleTemplates);

        foreach (var template in combinedModuleTemplates)
        {
            output.AppendLine(
                $"{template.Name?.PadRight(TemplateNameSpaceLength)}" +
                $"{template.Title.Localize(StringLocalizerFactory).Value.PadRight(TemplateDisplayNameSpaceLength)}" +
                $"{template.LinkToDocumentation}");
        }
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();

        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("  abp list-templates");
        sb.AppendLine("");
        sb.AppendLine("See the documentation for more info: https://abp.io/docs/latest/cli");

        return sb.ToString();
    }

    public new static string GetShortDescription()
    {
        return "Lists available templates to be created.";
    }
}
