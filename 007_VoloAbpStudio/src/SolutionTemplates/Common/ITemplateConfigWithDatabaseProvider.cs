/*
 * Template configuration mixin for one database provider, an initial migration flag, a read-only
 * default and the valid choices.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithDatabaseProvider
{
    string DatabaseProvider { get; set; }
    bool CreateInitialMigration { get; set; }
    string DefaultDatabaseProvider { get; }

    string[] GetValidDatabaseProviders();
}
