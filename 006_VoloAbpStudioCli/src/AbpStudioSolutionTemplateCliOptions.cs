/*
 * Holds the lookup tables from template names to the service types that build solution or module
 * templates, plus the default names to use.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Cli;

namespace Volo.Abp.Studio.Cli;

public class AbpStudioSolutionTemplateCliOptions
{
    public Dictionary<string, Type> SolutionTemplateServices { get; } = new();
    
    public Dictionary<string, Type> ModuleTemplateServices { get; } = new();

    public string? DefaultSolutionTemplateName { get; set; }

    public string? DefaultModuleTemplateName { get; set; }

    public Type GetCliSolutionTemplateService(string templateName)
    {
        // An unregistered name raises a usage error instead of returning null.
        return SolutionTemplateServices.GetOrDefault(templateName) ?? throw new CliUsageException("Unknown template name: " + templateName);
    }

    public Type GetCliModuleTemplateService(string templateName)
    {
        return ModuleTemplateServices.GetOrDefault(templateName) ?? throw new CliUsageException("Unknown template name: " + templateName);
    }
}
