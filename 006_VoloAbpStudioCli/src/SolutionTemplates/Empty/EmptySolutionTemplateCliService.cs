/*
 * Builds the configuration for an empty solution template, either from parsed command-line
 * arguments or from a JSON object, and returns it as an already completed task because nothing is
 * awaited.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Volo.Abp.Cli.Args;
using Volo.Abp.Cli.Utils;
using Volo.Abp.Studio.Cli.SolutionTemplates.Common;
using Volo.Abp.Studio.SolutionTemplates;
using Volo.Abp.Studio.SolutionTemplates.Empty;

namespace Volo.Abp.Studio.Cli.SolutionTemplates.Empty;

public class EmptySolutionTemplateCliService : SolutionTemplateCliService
{
    public override Task<SolutionBuilderTemplateConfig> BuildTemplateConfigFromCommandsAsync(CommandLineArgs commandLineArgs)
    {
        var config = new EmptySolutionTemplateConfig();
        // The solution name is set only on the command-line path. The JSON path relies on
        // FillFromJson for it, while the output folder still comes from the command line in both
        // paths.
        this.SetSolutionName(config, commandLineArgs, true);
        this.SetOutputFolder(config, commandLineArgs);
        return Task.FromResult<SolutionBuilderTemplateConfig>(config);
    }

    public override Task<SolutionBuilderTemplateConfig> BuildTemplateConfigFromJsonAsync(CommandLineArgs commandLineArgs, JObject jsonArgs)
    {
        var config = new EmptySolutionTemplateConfig();
        config.FillFromJson(jsonArgs);
        this.SetOutputFolder(config, commandLineArgs);
        return Task.FromResult<SolutionBuilderTemplateConfig>(config);
    }
}
