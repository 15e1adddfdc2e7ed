/*
 * Template configuration mixin exposing a settable Grafana dashboard flag.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithGrafanaDashboardOption
{
    bool GrafanaDashboard { get; set; }
}
