/*
 * Template configuration mixin carrying a default pass phrase string.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithStringEncryption
{
    string DefaultPassPhrase { get; set; }
}
