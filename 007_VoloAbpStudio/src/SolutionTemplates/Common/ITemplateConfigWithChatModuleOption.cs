/*
 * Template configuration mixin exposing a settable chat module flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithChatModuleOption
{
    bool Chat { get; set; }
}
