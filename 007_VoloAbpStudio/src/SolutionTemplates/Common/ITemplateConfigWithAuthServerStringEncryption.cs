/*
 * Template configuration mixin carrying the auth server's default pass phrase string.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithAuthServerStringEncryption
{
    string AuthServerDefaultPassPhrase { get; set; }
}
