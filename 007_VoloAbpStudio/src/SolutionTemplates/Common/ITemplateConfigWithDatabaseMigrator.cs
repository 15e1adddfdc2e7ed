/*
 * Template configuration mixin exposing a settable flag for running the database migrator.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithDatabaseMigrator
{
    public bool RunDbMigrator { get; set; }
}
