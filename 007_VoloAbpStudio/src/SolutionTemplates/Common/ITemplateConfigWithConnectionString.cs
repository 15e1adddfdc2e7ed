/*
 * Template configuration mixin holding a connection string, whether it was tested and succeeded,
 * and a method returning a default one.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithConnectionString
{
    string ConnectionString { get; set; }
    bool ConnectionSucceeded { get; set; }
    bool ConnectionTested { get; set; }
    
    string GetDefaultConnectionString();
}
