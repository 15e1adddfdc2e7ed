/*
 * Template configuration mixin for a database management system: the chosen value, its builder
 * extension method name, a read-only default and the valid choices.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithDatabaseManagementSystem
{
    string DatabaseManagementSystem { get; set; }
    string DatabaseManagementSystemBuilderExtensionMethod { get; set; }
    string DefaultDatabaseManagementSystem { get; }

    string[] GetValidDatabaseManagementSystems();
}
