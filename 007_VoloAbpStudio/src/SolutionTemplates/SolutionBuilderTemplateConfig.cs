/*
 * Base for template configurations. Each instance gets a new GUID string id and its UTC creation
 * time when it is constructed, and a list of file suffixes it can change.
 */
using System;
using System.Collections.Generic;

namespace Volo.Abp.Studio.SolutionTemplates;

public abstract class SolutionBuilderTemplateConfig
{
    public string Id { get; } // Identifies the template config

    public DateTimeOffset CreationTime { get; }

    /// <summary>
    /// Only the reference is readonly. Each instance starts with the same seven suffixes, and
    /// entries can still be added or removed.
    /// </summary>
    public readonly List<string> ExcludedFromRenderingFilePostfixes = new()
    {
        ".png",
        ".ttf",
        ".svg",
        ".docx",
        ".ico",
        ".bin",
        ".db"
    };

    protected SolutionBuilderTemplateConfig()
    {
        Id = Guid.NewGuid().ToString();
        CreationTime = DateTimeOffset.UtcNow;
    }
}
