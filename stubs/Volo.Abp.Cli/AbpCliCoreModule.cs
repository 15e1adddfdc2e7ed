// Stands in for the command-line host's module and options (namespace Volo.Abp.Cli): the command
// table that 006 fills, the tool name, and the help command for no or unknown commands.
using Volo.Abp.Cli.Commands;
using Volo.Abp.Modularity;

namespace Volo.Abp.Cli;

public class AbpCliCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpCliOptions>(options =>
        {
            options.Commands[HelpCommand.Name] = typeof(HelpCommand);
            options.Commands["install-libs"] = typeof(InstallLibsCommand);
        });
    }
}

public class AbpCliOptions
{
    /// <summary>The word typed after the tool name, mapped to the command type that runs it.</summary>
    public Dictionary<string, Type> Commands { get; } = new();

    public string ToolName { get; set; } = "ABP CLI";
}
