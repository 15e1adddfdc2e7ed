/*
 * Builds the configuration for an empty module template, either from command-line arguments or
 * from JSON. Besides the name and output folder, it also sets a solution folder and a target
 * solution. Both paths end with the same three setters, so those settings always come from the
 * command-line arguments.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Studio.Cli.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Empty.Module;

namespace Volo.Abp.Studio.Cli.SolutionTemplates.Empty.Module;

public class EmptyModuleSolutionTemplateCliService : SolutionTemplateCliService
{
    public override Task<SolutionBuilderTemplateConfig> BuildTemplateConfigFromCommandsAsync(CommandLineArgs commandLineArgs)
    {
        var config = new EmptyModuleSolutionTemplateConfig();
        this.SetSolutionName(config, commandLineArgs, true);
        this.SetOutputFolder(config, commandLineArgs);
        this.SetSolutionFolder(config, commandLineArgs);
        this.SetTargetSolution(config, commandLineArgs);
        return Task.FromResult<SolutionBuilderTemplateConfig>(config);
    }

    public override Task<SolutionBuilderTemplateConfig> BuildTemplateConfigFromJsonAsync(CommandLineArgs commandLineArgs, JObject jsonArgs)
    {
        var config = new EmptyModuleSolutionTemplateConfig();
        // The setters run after FillFromJson, so any value they assign replaces the one read from
        // JSON.
        config.FillFromJson(jsonArgs);
        this.SetOutputFolder(config, commandLineArgs);
        this.SetSolutionFolder(config, commandLineArgs);
        this.SetTargetSolution(config, commandLineArgs);
        return Task.FromResult<SolutionBuilderTemplateConfig>(config);
    }
}
