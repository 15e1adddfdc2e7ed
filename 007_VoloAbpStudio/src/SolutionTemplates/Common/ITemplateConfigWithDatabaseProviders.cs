/*
 * Template configuration mixin for several database providers held as HashSets, so duplicates
 * collapse, with read-only defaults and valid choices.
 */
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates.Common;

public interface ITemplateConfigWithDatabaseProviders
{
    HashSet<string> DatabaseProviders { get; set; }
    HashSet<string> DefaultDatabaseProviders { get; }

    string[] GetValidDatabaseProviders();
}
