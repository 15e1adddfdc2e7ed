/*
 * Holds the settable description of one application a template contributes, such as its location
 * and its base and health URLs; only Runnable has a default, true.
 */
namespace Volo.Abp.Studio.SolutionTemplates.Common;

public class RunnableApplicationContribution
{
    public string Name { get; set; }
    
    public string Path { get; set; }
    
    public string Type { get; set; }
    
    public bool Runnable { get; set; } = true;
    
    public string BaseUrl { get; set; }
    
    public string HealthStatusEndpoint { get; set; }
    
    public string HealthUiEndpoint { get; set; }
    
    public string KubernetesService { get; set; }
    
    public string Folder { get; set; }
}
