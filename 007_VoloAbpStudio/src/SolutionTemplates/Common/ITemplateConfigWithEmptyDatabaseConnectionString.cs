namespace Volo.Abp.Studio.SolutionTemplates.Common;

/// <summary>
/// A config whose generated files leave their connection strings empty, to be filled from the
/// target solution's databases.
/// </summary>
public interface ITemplateConfigWithEmptyDatabaseConnectionString : ITemplateConfigWithTargetSolution
{
}
