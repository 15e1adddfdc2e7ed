// Stands in for the command-line host's usage statistics (namespace
// Volo.Abp.Cli.ProjectBuilding.Analyticses). The statistics service is not rebuilt: nothing is
// recorded or sent.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.ProjectBuilding.Analyticses;

public interface ICliAnalyticsCollect
{
    Task CollectAsync(CliAnalyticsCollectInputDto input);
}

public class CliAnalyticsCollect : ICliAnalyticsCollect, ITransientDependency
{
    public Task CollectAsync(CliAnalyticsCollectInputDto input)
    {
        return Task.CompletedTask;
    }
}

public class CliAnalyticsCollectInputDto
{
    public string? Tool { get; set; }

    public string? TemplateName { get; set; }

    public string? TemplateVersion { get; set; }

    public string? ProjectName { get; set; }

    public string? DatabaseProvider { get; set; }

    public string? UiFramework { get; set; }

    public bool? IsTiered { get; set; }

    public string? Options { get; set; }
}
