/*
 * Template configuration mixin exposing a settable Kubernetes configuration flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithKubernetesConfiguration
{
    bool KubernetesConfiguration { get; set; }
}
