/*
 * Holds, keyed by name, the solution templates and the standalone module templates, and turns a
 * name into a definition. A name with a colon is a module name: it is looked up first inside the
 * solution template named by the part before the first colon, then among the standalone modules.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Volo.Abp.Studio.SolutionTemplates;

public class AbpStudioSolutionTemplateOptions
{
    public Dictionary<string, SolutionTemplateDefinition> Templates { get; } = new();

    public Dictionary<string, ModuleTemplateDefinition> ModuleTemplates { get; } = new();

    /// <summary>
    /// For "app:mod" it tries Templates["app"].Modules["app:mod"], keyed by the full name, then
    /// ModuleTemplates["app:mod"]. A name without a colon is checked only against Templates. If
    /// nothing matches, it throws AbpStudioException at Information level with the name attached as
    /// data.
    /// </summary>
    public ITemplateDefinition GetDefinition(string name)
    {
        if (name.Contains(":"))
        {
            var split = name.Split(':');

            return Templates.GetOrDefault(split[0])?.Modules.GetOrDefault(name) ??
                   ModuleTemplates.GetOrDefault(name) ??
                   throw new AbpStudioException("AbpStudio:TemplateNotFound", logLevel: LogLevel.Information)
                       .WithData("Name", name);
        }

        return Templates.GetOrDefault(name) ??
               throw new AbpStudioException("AbpStudio:TemplateNotFound", logLevel: LogLevel.Information)
                   .WithData("Name", name);
    }
}
