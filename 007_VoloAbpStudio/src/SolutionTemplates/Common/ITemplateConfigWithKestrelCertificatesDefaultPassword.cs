/*
 * Template configuration mixin carrying a default Kestrel certificates password string.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithKestrelCertificatesDefaultPassword
{
    string KestrelCertificatesDefaultPassword { get; set; }
}
