/*
 * Template configuration mixin exposing a settable audit logging flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithAuditLoggingOption
{
    bool AuditLogging { get; set; }
}
