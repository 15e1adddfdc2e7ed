using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Scriban;
using Scriban.Parsing;

namespace Volo.Abp.Studio.Scriban;

/// <summary>
/// Reports Scriban parse errors and warnings, with an optional trial render. Failures come back as
/// results rather than exceptions; the one exception is a missing directory.
/// </summary>
public class ScribanValidationService : ITransientDependency
{
    /// <summary>
    /// Validates a Scriban template content for syntax errors
    /// </summary>
    /// <param name="templateContent">The template content to validate</param>
    /// <param name="templateName">Optional template name for error reporting</param>
    /// <returns>Validation result with any error messages</returns>
    public virtual ScribanValidationResult ValidateTemplate(string templateContent, string? templateName = null)
    {
        try
        {
            // The name only labels messages. Every result below falls back to "template" in the
            // same way, so TemplateName always matches the name used here.
            var template = Template.Parse(templateContent, templateName ?? "template");
            
            // Any error makes the template invalid and only errors are returned. Warnings are
            // dropped in that case, so a result never carries both errors and warnings.
            if (template.Messages.Any(m => m.Type == ParserMessageType.Error))
            {
                var errors = template.Messages
                    .Where(m => m.Type == ParserMessageType.Error)
                    .Select(m => new ScribanValidationMessage
                    {
                        Type = ScribanValidationMessageType.Error,
                        Message = m.Message,
                        Line = m.Span.Start.Line,
                        Column = m.Span.Start.Column
                    })
                    .ToList();

                return new ScribanValidationResult
                {
                    TemplateName = templateName ?? "template",
                    IsValid = false,
                    Messages = errors
                };
            }

            // Check for warnings
            var warnings = template.Messages
                .Where(m => m.Type == ParserMessageType.Warning)
                .Select(m => new ScribanValidationMessage
                {
                    Type = ScribanValidationMessageType.Warning,
                    Message = m.Message,
                    Line = m.Span.Start.Line,
                    Column = m.Span.Start.Column
                })
                .ToList();

            return new ScribanValidationResult
            {
                TemplateName = templateName ?? "template",
                IsValid = true,
                Messages = warnings
            };
        }
        catch (Exception ex)
        {
            return new ScribanValidationResult
            {
                TemplateName = templateName ?? "template",
                IsValid = false,
                Messages = new List<ScribanValidationMessage>
                {
                    new ScribanValidationMessage
                    {
                        Type = ScribanValidationMessageType.Error,
                        Message = ex.Message,
                        Line = 0,
                        Column = 0
                    }
                }
            };
        }
    }

    /// <summary>
    /// Validates all Scriban templates in a specified directory
    /// </summary>
    /// <param name="directoryPath">The directory path to validate</param>
    /// <param name="fileExtensions">File extensions to include (default: .cs, .cshtml, .html, .md, .txt, .xml, .json, .yaml, .yml)</param>
    /// <param name="excludePatterns">File patterns to exclude (default: bin, obj, node_modules, .git, .vs)</param>
    /// <param name="recursive">Whether to search subdirectories recursively</param>
    /// <returns>Validation results for all templates found</returns>
    public virtual async Task<List<ScribanValidationResult>> ValidateTemplatesInDirectoryAsync(
        string directoryPath,
        string[]? fileExtensions = null,
        string[]? excludePatterns = null,
        bool recursive = true)
    {
        // Defaults apply only when null is passed. An empty extension array matches no file, and
        // an empty exclude array excludes nothing.
        fileExtensions ??= new[] { ".cs", ".cshtml", ".html", ".md", ".txt", ".xml", ".json", ".yaml", ".yml" };
        excludePatterns ??= new[] { "bin", "obj", "node_modules", ".git", ".vs" };

        var results = new List<ScribanValidationResult>();

        // This is the only failure this method throws. Problems with single files are returned as
        // invalid results.
        if (!Directory.Exists(directoryPath))
        {
            throw new DirectoryNotFoundException($"Directory '{directoryPath}' does not exist.");
        }

        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        
        // Get all files with specified extensions
        var files = Directory.GetFiles(directoryPath, "*.*", searchOption)
            .Where(file => 
            {
                // Path.GetExtension returns only the last extension, so "run.abprun.json" matches
                // ".json". The comparison ignores case.
                var extension = Path.GetExtension(file);
                return fileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
            })
            .Where(file =>
            {
                // A pattern must equal, ignoring case, a whole folder or file name of the path
                // relative to directoryPath. So "bin" excludes "bin/a.cs" but not "docs/cabinet.md".
                var names = Path.GetRelativePath(directoryPath, file).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return !excludePatterns.Any(pattern => 
                    names.Contains(pattern, StringComparer.OrdinalIgnoreCase));
            });

        // Files are read one after another, and results keep the enumeration order.
        foreach (var file in files)
        {
            try
            {
                var content = await File.ReadAllTextAsync(file);
                // The full file path becomes the template name, so each message points back to its
                // file.
                var result = ValidateTemplate(content, file);
                results.Add(result);
            }
            catch (Exception ex)
            {
                // A read failure is recorded as an invalid result for that file, and the loop goes
                // on with the next one.
                results.Add(new ScribanValidationResult
                {
                    TemplateName = file,
                    IsValid = false,
                    Messages = new List<ScribanValidationMessage>
                    {
                        new ScribanValidationMessage
                        {
                            Type = ScribanValidationMessageType.Error,
                            Message = $"Failed to read file: {ex.Message}",
                            Line = 0,
                            Column = 0
                        }
                    }
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Validates a template and attempts to render it with mock data
    /// </summary>
    /// <param name="templateContent">The template content to validate</param>
    /// <param name="mockContext">Mock context object for rendering</param>
    /// <param name="templateName">Optional template name for error reporting</param>
    /// <returns>Validation result with rendering test</returns>
    public virtual ScribanValidationResult ValidateTemplateWithRendering(
        string templateContent, 
        object? mockContext = null, 
        string? templateName = null)
    {
        // First validate syntax
        var syntaxResult = ValidateTemplate(templateContent, templateName);
        // Rendering is tried only after syntax passes. A syntax failure returns the first result
        // unchanged, with CanRender left false.
        if (!syntaxResult.IsValid)
        {
            return syntaxResult;
        }

        try
        {
            // The mock context below is used only when none is given. Templates that refer to
            // other names are rendered against just these three members.
            var template = Template.Parse(templateContent, templateName ?? "template");
            
            // Create mock context if not provided
            var context = mockContext ?? new {
                name = "TestProject",
                namespace_name = "Test.Namespace",
                GetNamespace = "Test.Namespace"
            };

            // Attempt to render
            var rendered = template.Render(context);
            
            // The preview keeps the first 200 characters and appends "...". For example, a
            // 350-character output gives a 203-character preview.
            return new ScribanValidationResult
            {
                TemplateName = templateName ?? "template",
                IsValid = true,
                Messages = syntaxResult.Messages,
                CanRender = true,
                RenderedPreview = rendered.Length > 200 ? rendered.Substring(0, 200) + "..." : rendered
            };
        }
        catch (Exception ex)
        {
            // IsValid stays true because syntax passed, so callers must check CanRender to see
            // whether rendering worked.
            return new ScribanValidationResult
            {
                TemplateName = templateName ?? "template",
                IsValid = true, // Syntax is valid
                Messages = syntaxResult.Messages,
                CanRender = false,
                RenderErrorMessage = ex.Message
            };
        }
    }
}

/// <summary>
/// CanRender, RenderedPreview and RenderErrorMessage are set only by the rendering check. Plain
/// validation leaves them false and null.
/// </summary>
public class ScribanValidationResult
{
    public string TemplateName { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public List<ScribanValidationMessage> Messages { get; set; } = new();
    public bool CanRender { get; set; }
    public string? RenderedPreview { get; set; }
    public string? RenderErrorMessage { get; set; }

    /// <summary>
    /// These are computed from Messages on every access, so they reflect later changes to the list.
    /// </summary>
    public bool HasErrors => Messages.Any(m => m.Type == ScribanValidationMessageType.Error);
    public bool HasWarnings => Messages.Any(m => m.Type == ScribanValidationMessageType.Warning);
    public IEnumerable<ScribanValidationMessage> Errors => Messages.Where(m => m.Type == ScribanValidationMessageType.Error);
    public IEnumerable<ScribanValidationMessage> Warnings => Messages.Where(m => m.Type == ScribanValidationMessageType.Warning);
}

public class ScribanValidationMessage
{
    public ScribanValidationMessageType Type { get; set; }
    public string Message { get; set; } = string.Empty;
    public int Line { get; set; }
    public int Column { get; set; }
}
