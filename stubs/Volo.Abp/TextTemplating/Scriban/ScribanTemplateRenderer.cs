// Stands in for the framework's namespace Volo.Abp.TextTemplating.Scriban: ITemplateRenderer that reads
// the template file from the virtual file system and renders it with Scriban (members in snake_case:
// {{ model.service_name }}, {{ layout.context }}; a layout shows the inner output as {{ content }}).
using Scriban;
using Scriban.Runtime;
using Volo.Abp.DependencyInjection;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.TextTemplating.Scriban;

public class ScribanTemplateRenderer : ITemplateRenderer, ITransientDependency
{
    private readonly TemplateDefinitionManager _definitionManager;
    private readonly IVirtualFileProvider _virtualFileProvider;

    public ScribanTemplateRenderer(TemplateDefinitionManager definitionManager, IVirtualFileProvider virtualFileProvider)
    {
        _definitionManager = definitionManager;
        _virtualFileProvider = virtualFileProvider;
    }

    /// <summary>
    /// cultureName is ignored here; the framework's renderer uses it to pick culture-specific
    /// template content.
    /// </summary>
    public async Task<string> RenderAsync(string templateName, object model = null, string cultureName = null, Dictionary<string, object> globalContext = null)
    {
        var definition = _definitionManager.Get(templateName);
        var globals = new ScriptObject();
        foreach (var item in globalContext ?? new Dictionary<string, object>())
        {
            globals.SetValue(item.Key, item.Value, true);
        }

        globals.SetValue("model", model, true);
        var content = await RenderFileAsync(definition, globals);

        if (definition.Layout != null)
        {
            var layoutGlobals = new ScriptObject();
            globals.CopyTo(layoutGlobals);
            layoutGlobals.SetValue("content", content, true);
            // Only one level of layout is applied here; the framework also renders a layout's own
            // layout.
            content = await RenderFileAsync(_definitionManager.Get(definition.Layout), layoutGlobals);
        }

        return content;
    }

    private async Task<string> RenderFileAsync(TemplateDefinition definition, ScriptObject globals)
    {
        var file = _virtualFileProvider.GetFileInfo(definition.VirtualFilePath);
        if (!file.Exists || file.IsDirectory)
        {
            throw new AbpException($"Could not find the file '{definition.VirtualFilePath}' of the template '{definition.Name}'.");
        }

        var template = Template.Parse(await file.ReadAsStringAsync(), definition.VirtualFilePath);
        if (template.HasErrors)
        {
            throw new AbpException($"Template '{definition.Name}' has errors: " + string.Join("; ", template.Messages));
        }

        var context = new TemplateContext();
        context.PushGlobal(globals);
        return await template.RenderAsync(context);
    }
}
