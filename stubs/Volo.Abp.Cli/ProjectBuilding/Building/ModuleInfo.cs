// Stands in for the command-line host's module record (namespace Volo.Abp.Cli.ProjectBuilding.Building).
namespace Volo.Abp.Cli.ProjectBuilding.Building;

public class ModuleInfo
{
    public string Name { get; set; } = null!;

    public string? Namespace { get; set; }

    public string? DisplayName { get; set; }
}
