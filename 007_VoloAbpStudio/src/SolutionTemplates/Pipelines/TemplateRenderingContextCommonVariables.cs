/*
 * Plain data holder with settable string properties for framework, product and Docker image
 * versions, license values and target framework, plus a nullable creation time; it has no logic,
 * so each value stays null until assigned.
 */
using System;

namespace Volo.Abp.Studio.SolutionTemplates.Pipelines;

public class TemplateRenderingContextCommonVariables
{
    public string AbpFrameworkVersion { get; set; }
    
    public string AbpCommercialVersion { get; set; }
    
    public string AbpStudioVersion { get; set; }
    
    public string LeptonXVersion { get; set; }
    
    public string AbpCommercialApiKey { get; set; }
    
    public string AbpCommercialLicenseCode { get; set; }
    
    public string TargetDotnetFramework { get; set; }
    
    public string DotnetDockerImageVersion { get; set; }
    
    public string CreatedStudioVersion { get; set; }
    public DateTimeOffset? CreationTime { get; set; }
}
