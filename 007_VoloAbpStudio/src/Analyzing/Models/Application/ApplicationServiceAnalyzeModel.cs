/*
 * Analysis item for an application service: its summary and the interfaces it implements, each as
 * a namespace and name.
 */
using System.Collections.Generic;
using Volo.Abp.Studio.Analyzing.Models.Database;

namespace Volo.Abp.Studio.Analyzing.Models.Application;

[PackageContentItemName(AnalyzeContentTypes.ApplicationService)]
public class ApplicationServiceAnalyzeModel : PackageContentAnalyzeModel
{
    public string? Summary { get; set; }

    public List<TypeAnalyzeModel>? ImplementingInterfaces { get; set; }
}
